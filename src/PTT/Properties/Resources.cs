/*
 * Exposes the embedded PNG ptt_logo, decoding a new Bitmap from the assembly's manifest resource
 * stream on every property read.
 */
namespace PTT.Properties
{
    using System.Drawing;

    /// <summary>
    /// 埋め込みリソース（ptt_logo は空白のプレースホルダー画像）
    /// </summary>
    internal class Resources
    {
        internal static Bitmap ptt_logo
        {
            get
            {
                return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("PTT.Properties.ptt_logo.png"));
            }
        }
    }
}
