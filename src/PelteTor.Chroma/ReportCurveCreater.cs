/*
 * Renders every calibration curve of a calibration set as a PNG image in a given folder. Each
 * entry point resets the plot model, works on the result of mConfig.Clone rather than the
 * argument, and hands that table to the algorithm. It then redraws the one shared Model for each
 * curve and exports it before moving on. Failures are logged and reported through RespMsg instead
 * of being thrown.
 */
using OxyPlot;
using OxyPlot.SkiaSharp;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PelteTor.Chroma.Algorithm;
using PelteTor.Chroma.Models;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Modules;

namespace PelteTor.Chroma
{
    public class ReportCurveCreater
    {
        /// <summary>
        /// One model is reused for all curves, so each export must finish before the next refresh
        /// redraws it.
        /// </summary>
        PlotModel Model;
        IntegCalibs _calibs;
        bool XAxisArea = true;
        ChromAlgorithm _algorithm = new();
        void Init_PlotCalibCurve()
        {
            // Read from user config on every init, so a config change takes effect on the next
            // call.
            XAxisArea = ProChromCfg.GetInstance().UsrCfg.XAxisArea;
            Model = new PlotModel
            {
                Title = "",
                TitleFontSize = 13,
                Background = OxyPlot.OxyColors.White,
                DefaultFont = PlotDef.DefaultFont
            };

            var c = new PlotController();
            c.InputCommandBindings.Clear();
            c.BindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None, 2, PlotCommands.ResetAt);
            c.BindMouseDown(OxyMouseButton.Left, PlotCommands.Track);
            c.BindMouseDown(OxyMouseButton.Right, null);
            c.BindMouseWheel(PlotCommands.ZoomWheel);
        }
        public RespMsg GenCurves(IntegCalibs calib,string path,int width,int height, bool showFormula)
        {
            RespMsg msg = new RespMsg();
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                Init_PlotCalibCurve();
                _calibs = mConfig.Clone(calib);
                // The table is set before the loop because RefreshCalibCurvePlot is given only a
                // curve name.
                _algorithm.SetIntegCalibTable(ref _calibs);

                foreach (CalibCurve curve in _calibs.Curve)
                { 
                    _algorithm.RefreshCalibCurvePlot(Model, curve.Name, XAxisArea, showFormula);
                    // Files are named by Guid at 96 dpi, e.g. path "out" and Guid g give
                    // "out/g.png"; curves sharing a Guid overwrite each other.
                    PngExporter.Export(Model, path + "/" + curve.Guid + ".png", width, height, 96);
                }
                // Reached only if every curve exported; after an exception, already written PNGs
                // stay on disk.
                msg.Result = true;
            }
            catch (Exception e)
            {
                Log.Error(e);
                msg.Info = e.Message;   
            }

            return msg;
        }
        public async Task<RespMsg> GenCurvesAsync(IntegCalibs calib, string path, 
            int width, int height, bool showFormula,
            CancellationToken token)
        {
            RespMsg msg = new RespMsg();
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                Init_PlotCalibCurve();
                _calibs = mConfig.Clone(calib);
                _algorithm.SetIntegCalibTable(ref _calibs);

                foreach (CalibCurve curve in _calibs.Curve)
                {
                    // Curves are awaited one at a time, so Model is never drawn concurrently; the
                    // token can only stop a task that has not started yet.
                    await Task.Run(() =>
                    {
                        _algorithm.RefreshCalibCurvePlot(Model, curve.Name, XAxisArea, showFormula);
                        PngExporter.Export(Model, path + "/" + curve.Guid + ".png", width, height, 96);
                    }, token);
                }
                msg.Result = true;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                Log.Error(e);
                msg.Info = e.Message;
            }

            // On cancellation the message keeps Result false and no Info, and nothing is logged.
            return msg;
        }
    }
}
