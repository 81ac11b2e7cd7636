// Stand-in for DevExpress (commercial, not served): the wait form and its manager, handing on to Windows Forms.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.XtraWaitForm
{
    /// <summary>A small form that shows a caption and a description of the work in progress.</summary>
    public class WaitForm : Form
    {
        private readonly Label _description = new Label { Dock = DockStyle.Fill };

        public WaitForm()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ShowInTaskbar = false;
            Size = new Size(360, 120);
            Controls.Add(_description);
        }

        public virtual void SetCaption(string caption)
        {
            Text = caption;
        }

        public virtual void SetDescription(string description)
        {
            _description.Text = description;
        }
    }
}

namespace DevExpress.XtraSplashScreen
{
    public enum SplashFormStartPosition
    {
        Default,
        Manual
    }

    /// <summary>Shows a wait form of a given type over a parent form and updates its texts.</summary>
    public class SplashScreenManager
    {
        private readonly Form _parentForm;
        private readonly Type _waitFormType;
        private XtraWaitForm.WaitForm _waitForm;

        public SplashScreenManager(Form parentForm, Type waitFormType, bool useFadeIn, bool useFadeOut, bool throwExceptionIfAlreadyOpened)
        {
            _parentForm = parentForm;
            _waitFormType = waitFormType;
        }

        public SplashFormStartPosition SplashFormStartPosition { get; set; }

        public Point SplashFormLocation { get; set; }

        public bool IsSplashFormVisible => _waitForm != null && _waitForm.Visible;

        public void ShowWaitForm()
        {
            _waitForm = (XtraWaitForm.WaitForm)Activator.CreateInstance(_waitFormType);
            if (SplashFormStartPosition == SplashFormStartPosition.Manual)
            {
                _waitForm.StartPosition = FormStartPosition.Manual;
                _waitForm.Location = SplashFormLocation;
            }
            else
            {
                _waitForm.StartPosition = _parentForm != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
            }
            _waitForm.Show(_parentForm);
        }

        public void SetWaitFormCaption(string caption)
        {
            _waitForm?.SetCaption(caption);
        }

        public void SetWaitFormDescription(string description)
        {
            _waitForm?.SetDescription(description);
        }

        public void CloseWaitForm()
        {
            _waitForm?.Close();
            _waitForm = null;
        }
    }
}

namespace DevExpress.XtraEditors
{
    /// <summary>Holds the namespace that the library imports; none of its members are called.</summary>
    internal static class NamespaceDoc
    {
    }
}
