/*
 * Supplies Revit with the dockable pane for the web app. The pane is created once on first request
 * and reused, docked right with a minimum size of 400 by 300.
 */
using Autodesk.Revit.UI;
using System.Windows;
using DraraNex.Utils;
using DraraNex.Bridge;

namespace DraraNex.UI
{
    /// <summary>
    /// Dockable pane provider for the web app
    /// </summary>
    public class WebAppPaneProvider : IDockablePaneProvider
    {
        private WebAppPane _webAppPane;

        public const int MinimumPaneWidth = 400;
        public const int MinimumPaneHeight = 300;

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = this.GetDockablePane();
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Right,
                MinimumWidth = MinimumPaneWidth,
                MinimumHeight = MinimumPaneHeight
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
        /// Null until Revit has asked for the pane at least once.
        /// </summary>
        public WebAppPane? WebAppPane => _webAppPane;
    }
}
