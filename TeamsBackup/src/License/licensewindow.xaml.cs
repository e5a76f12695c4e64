/*
 * Hosts a LicenseViewModel: the constructor binds it as DataContext, builds the title from the
 * tool name and closes the window when the view model raises RequestClose. While the window is
 * open, the owner window's opacity is lowered, and it is restored on close.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ApplicationConfig;

namespace License
{
    public partial class LicenseWindow : Window
    {
        private const double OwnerDimOpacity = 0.35;

        public LicenseWindow(LicenseViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            Title = ApplicationConfig.GetObject.GetToolObject().GetToolName() + "LicenseManager";
            viewModel.RequestClose += (sender, e) => Close();
        }

        /// <summary>
        /// DragMove requires the left button to be held, so the header drag starts only while it is
        /// pressed.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ApplyOwnerDim(OwnerDimOpacity);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            ApplyOwnerDim(1.0);
        }

        /// <summary>
        /// Does nothing without an Owner; on close the owner is set to fully opaque rather than to
        /// any earlier value.
        /// </summary>
        private void ApplyOwnerDim(double opacity)
        {
            if (Owner != null)
                Owner.Opacity = opacity;
        }
    }
}
