using System.Drawing;
using DevExpress.XtraSplashScreen;

namespace FenroNor.PlantToolsCommon.Extensions
{
    /// <summary>
    /// Places the tools' wait forms in the middle of the host application's window.
    /// </summary>
    public static class SplashScreenManagerExtension
    {
        /// <summary>The area the wait forms are centred in (the host application's window); empty for the screen's default.</summary>
        public static Rectangle DefaultWaitFormLocationRectangle { get; set; }

        /// <summary>Centres the manager's wait form in <see cref="DefaultWaitFormLocationRectangle"/>.</summary>
        public static void SetWaitFormLocation(this SplashScreenManager splashScreenManager)
        {
            var area = DefaultWaitFormLocationRectangle;
            if (area.IsEmpty)
                return;
            splashScreenManager.SplashFormStartPosition = SplashFormStartPosition.Manual;
            splashScreenManager.SplashFormLocation = new Point(area.Left + area.Width / 2, area.Top + area.Height / 2);
        }
    }
}
