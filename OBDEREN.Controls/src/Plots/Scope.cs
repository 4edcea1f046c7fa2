using System;
using System.Windows.Forms;

namespace OBDEREN.Controls.Plots
{
    /// <summary>The docked plot view: hosts one PlotCtrl.</summary>
    public class Scope : UserControl
    {
        private Action<PlotCtrl.ZoomType> _zoomFitAllPlots;

        public Scope()
        {
            PlotControl = new PlotCtrl { Dock = DockStyle.Fill };
            Controls.Add(PlotControl);
        }

        public PlotCtrl PlotControl { get; }

        /// <summary>Redraws the plot; true also fits all axes to the data.</summary>
        public void RefreshPlot(bool zoomFit)
        {
            if (zoomFit)
                PlotControl.ZoomFit(PlotCtrl.ZoomType.TimeAndYAxis);
            else
                PlotControl.RefreshPlot(false);
        }

        /// <summary>Adds a "Zoom fit all plots" entry to the plot's context menu that calls this.</summary>
        public Action<PlotCtrl.ZoomType> ZoomFitAllPlotsDlgt
        {
            set
            {
                if (_zoomFitAllPlots == null)
                    PlotControl.AddCommand("Zoom fit all plots", () => _zoomFitAllPlots?.Invoke(PlotCtrl.ZoomType.TimeAndYAxis));
                _zoomFitAllPlots = value;
            }
        }
    }
}
