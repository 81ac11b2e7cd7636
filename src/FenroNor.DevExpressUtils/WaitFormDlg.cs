using DevExpress.XtraWaitForm;

namespace FenroNor.DevExpressUtils
{
    /// <summary>
    /// The tools' wait form: a caption and a description of the work in progress, shown by a SplashScreenManager.
    /// </summary>
    public class WaitFormDlg : WaitForm
    {
    }
}
