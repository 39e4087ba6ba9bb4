using Autodesk.Revit.UI;
using System.Windows;

namespace DraraNex.UI
{
    /// <summary>
    /// Dockable pane provider for the web app
    /// </summary>
    public class WebAppPaneProvider : IDockablePaneProvider
    {
        /// <summary>
        /// Created on first request and reused, so the pane registered with Revit and the
        /// WebAppPane property refer to the same instance.
        /// </summary>
        private WebAppPane _webAppPane;

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = GetDockablePane();
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Left
            };
        }

        public FrameworkElement GetDockablePane()
        {
            if (_webAppPane == null)
            {
                _webAppPane = new WebAppPane();
            }
            return _webAppPane;
        }

        /// <summary>
        /// Null until GetDockablePane or SetupDockablePane has run.
        /// </summary>
        public WebAppPane WebAppPane => _webAppPane;
    }
}
