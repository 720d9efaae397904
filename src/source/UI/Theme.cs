using System.Drawing.Drawing2D;
using System.Windows.Forms;
using OnlineScanner.Branding;

namespace OnlineScanner.UI
{
    public enum ButtonKind
    {
        Primary,
        Ghost,
        Danger,
        Success,
        Subtle
    }
}
