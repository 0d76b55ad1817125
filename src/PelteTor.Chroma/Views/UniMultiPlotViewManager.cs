/*
 * Drives one OxyPlot chart for a chromatogram channel: it sets up a controller with mouse and
 * touch bindings, keeps the channel's data and peak results, redraws peak-name labels and a
 * highlight band, and exports the model as SVG or PNG. The static Create builds a ready manager by
 * taking a shared model and then calling Init, UpdateData, SetUsrCfg, SetReportCfg and UpdateView
 * in that order. The view tool item list is shared state: UpdateView reads the grid and peak-name
 * flags from it, and changing the Y label format refits the Y axis at once. Click handlers turn
 * screen points into data values, pick a peak under the cursor or align series baselines, report
 * to PlotEventCallBack and redraw. Throughout, Axes[0] is taken as the X axis and Axes[1] as the Y
 * axis.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using OxyPlot.SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelteTor.Chroma.Algorithm;
using PelteTor.Chroma.Models;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Chroma.Views
{
    /// <summary>
    /// Dispose unbinds the controller and detaches the model from its view, but leaves the model
    /// object itself in place.
    /// </summary>
    public class UniMultiPlotViewManager : IDisposable
    {
        /// <summary>
        /// Set only by ChangeManualType for the rectangle and alignment cases;
        /// PlotView1_ClickPressed switches on it to decide whether a left click aligns baselines.
        /// </summary>
        public MultiPlotEventType CurrentEventType { get; set; }

        /// <summary>
        /// Filled by reference through Algorithm.CalcPeakAreaSeries when GetSelectedPeakIndex picks
        /// a peak.
        /// </summary>
        private AreaSeries _selectArea;
        /// <summary>
        /// Zero-width gray band created in Init. UpdateView re-adds it after clearing annotations,
        /// so it survives each redraw. A right double-click stretches it over the chosen peak's
        /// begin and end times.
        /// </summary>
        private RectangleAnnotation _plotHighlight;

        /// <summary>
        /// Returns the live list instance. SetReportCfg refills it in place, but Init swaps in a
        /// new list, so a reference taken before Init no longer matches the manager.
        /// </summary>
        public List<PlotViewToolItem> ViewToolItems { get => _viewToolItems; }
        private List<PlotViewToolItem> _viewToolItems { get; set; } = new List<PlotViewToolItem>();

        private DataInfo ChromInfo { get; set; }
        /// <summary>
        /// Replaced by UpdateData. UpdateView and the click handlers read its Results and Plot.
        /// </summary>
        private ChannelDataPackage ChanData { get; set; } = new ChannelDataPackage();
        /// <summary>
        /// UpdateData replaces this only when the package carries an algorithm. The as-cast leaves
        /// it null when that algorithm is not a ChromAlgorithm.
        /// </summary>
        private Chroma.Algorithm.ChromAlgorithm Algorithm { get; set; } = new ChromAlgorithm();

        /// <summary>
        /// Yields an empty string until UpdateData has supplied a DataInfo.
        /// </summary>
        private string DataPath
        {
            get
            {
                if (ChromInfo != null) return ChromInfo.RawPath;
                return "";
            }
        }



        /// <summary>
        /// Set by a right double-click to the chosen peak's name, or to empty when no named peak
        /// lies under the click.
        /// </summary>
        public string SelectPeakName { get; set; } = "";

        /// <summary>
        /// Init assigns only PlotClick and PlotRDClick, and only when it creates the controller.
        /// ChangeManualType binds PlotClick and TouchClick as they stand when alignment mode is
        /// chosen.
        /// </summary>
        public IViewCommand<OxyMouseDownEventArgs> PlotLine { get; set; }
        public IViewCommand<OxyMouseDownEventArgs> PlotClick { get; set; }
        public IViewCommand<OxyMouseDownEventArgs> PlotRDClick { get; set; }
        public IViewCommand<OxyMouseDownEventArgs> PlotRClick { get; set; }
        public IViewCommand<OxyMouseDownEventArgs> PlotText { get; set; }
        public IViewCommand<OxyTouchEventArgs> TouchLine { get; set; }
        public IViewCommand<OxyTouchEventArgs> TouchClick { get; set; }
        /// <summary>
        /// Init creates this only when it is null. A controller supplied before Init keeps its own
        /// bindings, and PlotClick and PlotRDClick are then left as they were.
        /// </summary>
        public PlotController Controller { get; set; }
        public PlotModel Model { get; set; }

        /// <summary>
        /// SetUsrCfg swaps a null configuration for a default one. UpdateView reads the peak-name
        /// font and PeakInfoOnTop from here.
        /// </summary>
        PlotChannelUsrCfg UsrCfg { get; set; } = new PlotChannelUsrCfg();
        public PelteTorLocalizer Localizer { get; set; } = new PelteTorLocalizer(typeof(UniMultiPlotViewManager).ToString());
        private LanguageDef Lan
        {
            get => PelteTorLocalizer.CurrentLanguage;
        }

        /// <summary>
        /// Called with PlotSelectPeak and PeakEventArgs after a right double-click, and with
        /// PlotClick and the raw click args after every left click handled by
        /// PlotView1_ClickPressed. Its returned RespMsg is ignored.
        /// </summary>
        public Func<PlotEventID, EventArgs, RespMsg> PlotEventCallBack { get; set; }
        /// <summary>
        /// Called after every ChangeManualType with the current event type, even when the requested
        /// type matched no case.
        /// </summary>
        public Action<MultiPlotEventType> SetCursor { get; set; }


        /// <summary>
        /// 初始化PlotView 背景板
        /// </summary>
        public RespMsg Init(PlotModel model = null)
        {
            RespMsg resp = new RespMsg();
            try
            {
                // Resets the tool items to their defaults on every call, so any earlier report
                // settings are lost; SetReportCfg must come after Init, as Create does.
                _viewToolItems = CreateViewToolItems();
                _plotHighlight = new RectangleAnnotation()
                {
                    MinimumX = 0,
                    MaximumX = 0,
                    Fill = OxyColor.FromAColor(99, OxyColors.Gray),
                    Text = "",
                };
                // A null argument keeps whatever Model is already set.
                if (model != null) { Model = model; }

                if (Controller == null)
                {
                    Controller = new PlotController();

                    // Removes OxyPlot's default bindings so that only the gestures bound below are
                    // active.
                    Controller.InputCommandBindings.Clear();

                    // Built here but not bound yet; ChangeManualType binds it to a single left
                    // click in alignment mode, routing the click to PlotView1_ClickPressed.
                    PlotClick = new DelegatePlotCommand<OxyMouseDownEventArgs>(
                        (view, ctrl, args) =>
                            ctrl.AddMouseManipulator(view, new MClickManipulator(view, PlotView1_ClickPressed), args));

                    PlotRDClick = new DelegatePlotCommand<OxyMouseDownEventArgs>(
                        (view, ctrl, args) =>
                            ctrl.AddMouseManipulator(view, new MClickManipulator(view, PlotView1_RDClickPressed), args));

                    // Left double-click resets the axes, a single left drag zooms a rectangle,
                    // Ctrl+left and right drags pan, a right double-click selects a peak, the
                    // wheel zooms and touch pans or zooms.
                    Controller.BindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None, 2, PlotCommands.ResetAt);
                    Controller.BindMouseDown(OxyMouseButton.Left, PlotCommands.ZoomRectangle);
                    Controller.BindMouseDown(OxyMouseButton.Left, OxyModifierKeys.Control, PlotCommands.PanAt);
                    Controller.BindMouseDown(OxyMouseButton.Right, PlotCommands.PanAt);
                    Controller.BindMouseDown(OxyMouseButton.Right, OxyModifierKeys.None, 2, PlotRDClick);
                    Controller.BindMouseWheel(PlotCommands.ZoomWheel);
                    Controller.BindTouchDown(PlotCommands.PanZoomByTouch);
                }
                // Result becomes true only when every step above ran without throwing; otherwise
                // Info carries the exception message.
                resp.Result = true;
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message;
                Log.Error(ex);
            }
            return resp;
        }

        /// <summary>
        /// 刷新视图
        /// </summary>
        public RespMsg ChangeModel(PlotModel model)
        {
            RespMsg resp = new RespMsg();
            try
            {
                // Passing the model already shown is a no-op that still reports success.
                if (Model == model)
                {
                    resp.Result = true;
                    return resp;
                }
                // Any plot view is taken off the old model before the new model is assigned and
                // attached to it, so the view ends up on the new model alone. If the old model had
                // no view, the new model is only assigned.
                IPlotView view = null;
                if (Model != null && Model.PlotView != null)
                {
                    view = Model.PlotView;
                    ((IPlotModel)Model).AttachPlotView(null);
                }
                Model = model;
                if (view != null)
                {
                    ((IPlotModel)Model).AttachPlotView(view);
                }
                resp.Result = true;
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message;
                Log.Error(ex);
            }
            return resp;
        }


        /// <summary>
        /// 获取报告配置信息
        /// </summary>
        public PlotViewReportCfg GetReportCfg()
        {
            PlotViewReportCfg cfg = new PlotViewReportCfg();
            try
            {
                // Passing true makes the range the axes' actual on-screen limits rather than the
                // stored view limits. ViewItems is the live list, not a copy.
                cfg.Range = GetPlotViewRange(Model, true);
                cfg.ViewItems = ViewToolItems;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return cfg;
        }

        /// <summary>
        /// With getActual false, a UniLinearAxis reports its UniViewMinimum and UniViewMaximum; any
        /// other axis, or any axis when getActual is true, reports ActualMinimum and ActualMaximum.
        /// AutoRange ignores getActual. If both axes are UniLinearAxis, it is true only when all
        /// four view limits are NaN. Otherwise it is true when both axes show exactly their data
        /// limits; for example, X actual 0..10 over data 0..10 with Y actual 0..5 over data -1..5
        /// gives false. On an exception the fields set so far are returned.
        /// </summary>
        public static PlotViewRange GetPlotViewRange(PlotModel model, bool getActual = false)
        {
            PlotViewRange plotViewRange = new PlotViewRange();
            try
            {
                if (model.Axes[0] is UniLinearAxis xAxis && !getActual)
                {
                    plotViewRange.XMin = xAxis.UniViewMinimum;
                    plotViewRange.XMax = xAxis.UniViewMaximum;
                }
                else
                {
                    plotViewRange.XMin = model.Axes[0].ActualMinimum;
                    plotViewRange.XMax = model.Axes[0].ActualMaximum;
                }

                if (model.Axes[1] is UniLinearAxis yAxis && !getActual)
                {
                    plotViewRange.YMin = yAxis.UniViewMinimum;
                    plotViewRange.YMax = yAxis.UniViewMaximum;
                }
                else
                {
                    plotViewRange.YMin = model.Axes[1].ActualMinimum;
                    plotViewRange.YMax = model.Axes[1].ActualMaximum;
                }

                if (model.Axes[0] is UniLinearAxis xAxis1 && model.Axes[1] is UniLinearAxis yAxis1)
                {
                    plotViewRange.AutoRange = (double.IsNaN(xAxis1.UniViewMinimum) && double.IsNaN(xAxis1.UniViewMaximum) &&
                        double.IsNaN(yAxis1.UniViewMinimum) && double.IsNaN(yAxis1.UniViewMaximum));
                }
                else
                {
                    plotViewRange.AutoRange = (model.Axes[0].ActualMaximum == model.Axes[0].DataMaximum && model.Axes[0].ActualMinimum == model.Axes[0].DataMinimum &&
                        model.Axes[1].ActualMaximum == model.Axes[1].DataMaximum && model.Axes[1].ActualMinimum == model.Axes[1].DataMinimum);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return plotViewRange;
        }

        /// <summary>
        /// 设置报告配置
        /// </summary>
        public RespMsg SetReportCfg(PlotViewReportCfg cfg)
        {
            RespMsg resp = new RespMsg();
            try
            {
                // Clearing in place keeps ViewToolItems references valid. If cfg.ViewItems is
                // null, AddRange throws after the clear and the list stays empty, so every flag
                // read by GetViewToolItemBool is false.
                _viewToolItems.Clear();
                _viewToolItems.AddRange(cfg.ViewItems);

                // AutoRange resets both axes. Otherwise each axis is zoomed to its stored limits,
                // and a maximum of exactly 0 resets that axis instead.
                ResetPlotView(cfg.Range.AutoRange, cfg.Range.XMin, cfg.Range.XMax, cfg.Range.YMin, cfg.Range.YMax);
                resp.Result = true;
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message;
                Log.Error(ex);
            }
            return resp;
        }

        public string GetSvgString(double width, double height, bool isDocument = false)
        {
            // Removes only the exact XML declaration ending in CRLF; a declaration written with
            // any other line ending stays in the string.
            return OxyPlot.SvgExporter.ExportToString(Model, width, height, isDocument).Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n", "");
        }

        /// <summary>
        /// The model is the shared instance held by UniChroma at chanIndex, so every setting and
        /// annotation applied here changes that shared model. When chanIndex is out of range, Model
        /// stays null and UpdateView does nothing. UpdateData already redraws; the final UpdateView
        /// redraws again once the report flags are applied.
        /// </summary>
        public static UniMultiPlotViewManager Create(ChromDataPackage data, int chanIndex, PlotViewReportCfg cfg, int width, int height)
        {
            var _PlotViewManager = new UniMultiPlotViewManager();

            PlotModel model = null;
            if (chanIndex < UniChroma.GetInstance().PlotModels.Count)
            {
                model = UniChroma.GetInstance().PlotModels[chanIndex];
            }
            _PlotViewManager.Init(model);
            if (data.ChromInfo != null && data.Channels.Count > chanIndex)
            {
                _PlotViewManager.UpdateData(data.ChromInfo, data.Channels[chanIndex]);
            }
            if (ProChromCfg.GetInstance().UsrCfg.Channels.Count > chanIndex)
            {
                _PlotViewManager.SetUsrCfg(ProChromCfg.GetInstance().UsrCfg.Channels[chanIndex]);
            }
            _PlotViewManager.SetReportCfg(cfg);
            _PlotViewManager.UpdateView();

            return _PlotViewManager;
        }



        public static string GenSvgFromModel(PlotModel model, PlotViewReportCfg cfg, int width, int height, bool isDocument = false)
        {
            // Exports the given model as it stands and strips the declaration in the same way as
            // GetSvgString.
            return OxyPlot.SvgExporter.ExportToString(model, width, height, isDocument).Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n", "");
        }

        public static RespMsg GenPngFromModel(PlotModel model, PlotViewReportCfg cfg, int width, int height, string path)
        {
            RespMsg resp = new RespMsg();
            try
            {
                // Writes the file through OxyPlot.SkiaSharp at 96 dpi. Any failure is logged and
                // returned in Info.
                PngExporter.Export(model, path, width, height, 96);
                resp.Result = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                resp.Info = ex.Message;
            }
            return resp;
        }

        /// <summary>
        /// Has no try block, so unlike GenPngFromData, exceptions from Create's export step reach
        /// the caller.
        /// </summary>
        public static string GenSvgFromData(ChromDataPackage data, int chanIndex, PlotViewReportCfg cfg, int width, int height)
        {
            var man = UniMultiPlotViewManager.Create(data, chanIndex, cfg, width, height);
            return man.GetSvgString(width, height);
        }

        public static RespMsg GenPngFromData(ChromDataPackage data, int chanIndex, PlotViewReportCfg cfg, int width, int height, string path)
        {
            RespMsg resp = new RespMsg();
            try
            {
                var man = UniMultiPlotViewManager.Create(data, chanIndex, cfg, width, height);
                PngExporter.Export(man.Model, path, width, height, 96);

                resp.Result = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                resp.Info = ex.Message;
            }
            return resp;
        }

        public void SetUsrCfg(PlotChannelUsrCfg usrcfg)
        {
            // The argument is stored before the null check, so a null is replaced by a default
            // configuration just below.
            UsrCfg = usrcfg;
            try
            {
                if (UsrCfg == null)
                {
                    UsrCfg = new PlotChannelUsrCfg();
                }
                // Applies the legend font and a fixed line spacing of 5 to every legend.
                // OxyColor.Parse turns the configured color string into a color. A parse failure
                // is caught and logged, and any legends or axes already updated keep their new
                // values.
                foreach (var axe in Model.Legends)
                {
                    axe.LegendFontSize = UsrCfg.LegendFont.Size;
                    axe.LegendFontWeight = UsrCfg.LegendFont.FontWeight;
                    axe.LegendTextColor = OxyColor.Parse(UsrCfg.LegendFont.Color);
                    axe.LegendLineSpacing = 5;
                }
                // Axis fonts are applied here; the peak-name font takes effect only on the next
                // UpdateView.
                foreach (var axe in Model.Axes)
                {
                    axe.FontSize = UsrCfg.AxeFont.Size;
                    axe.FontWeight = UsrCfg.AxeFont.FontWeight;
                    axe.TextColor = OxyColor.Parse(UsrCfg.AxeFont.Color);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns a new default list on each call. Every item holds a bool except YLablesSelect,
        /// whose value is a numeric format string chosen from its Selections. The default "0.000"
        /// shows 1.5 as 1.500.
        /// </summary>
        public static List<PlotViewToolItem> CreateViewToolItems()
        {
            return new List<PlotViewToolItem>()
            {
                new PlotViewToolItem( ){ ID = PlotViewToolID.XLableShow, Value = true, },
                new PlotViewToolItem( ){ ID = PlotViewToolID.SeriesNameShow, Value = true, },
                new PlotViewToolItem( ){ ID = PlotViewToolID.PlotGridShow, Value = false, },
                new PlotViewToolItem( ){ ID = PlotViewToolID.PeakNameShow, Value = true, },



                new PlotViewToolItem( ){ ID = PlotViewToolID.AutoSizingShow, Value = true, },
                new PlotViewToolItem( ){ ID = PlotViewToolID.AutoZoomShow, Value = true,},
                new PlotViewToolItem( ){ ID = PlotViewToolID.PanZoomShow, Value = false,},



                new PlotViewToolItem( ){ ID = PlotViewToolID.FitShow, Value = true,},

                new PlotViewToolItem( ){ ID = PlotViewToolID.CopyImageShow, Value = false,},
                new PlotViewToolItem( ){ ID = PlotViewToolID.ExportClick, Value = true,},



                new PlotViewToolItem( ){ ID = PlotViewToolID.YLablesSelect, Value = "0.000",
                    Selections = new List<string>(){"0.0", "0.00", "0.000", "0.0000", "0.00000" }},

                new PlotViewToolItem( ){ ID = PlotViewToolID.AddMarkClick, Value = false, },
                new PlotViewToolItem( ){ ID = PlotViewToolID.SetPeakNameClick, Value = false, },
                new PlotViewToolItem( ){ ID = PlotViewToolID.SetRuleBackClick, Value = false, },
                new PlotViewToolItem( ){ ID = PlotViewToolID.SetRuleFrontClick, Value = false, },
                new PlotViewToolItem( ){ ID = PlotViewToolID.DataInvertClick, Value = false, },
                new PlotViewToolItem( ){ ID = PlotViewToolID.VASplitClick, Value = false, },

            };
        }

        /// <summary>
        /// fits the Y axis to the data shown, its labels in the format the tool item selects
        /// </summary>
        private void ModelAutoYAxis(PlotModel model, PlotChannelUsrCfg usrCfg)
        {
            // Applies the selected format, then fits Y to the LineSeries points whose X falls
            // inside the current X range, with no padding. For points (1,2), (2,8) and (3,5) with
            // X shown from 1.5 to 3, Y is zoomed to 5..8. If no point is in range, only the format
            // changes.
            var xAxis = model.Axes[0];
            var yAxis = model.Axes[1];
            yAxis.StringFormat = GetViewToolItemStr(PlotViewToolID.YLablesSelect);
            var values = model.Series.OfType<LineSeries>().SelectMany(a => a.Points)
                .Where(a => a.X >= xAxis.ActualMinimum && a.X <= xAxis.ActualMaximum).Select(a => a.Y).ToList();
            if (values.Count > 0)
            {
                yAxis.Zoom(values.Min(), values.Max());
            }
            model.InvalidatePlot(true);
        }

        public bool GetViewToolItemBool(PlotViewToolID id)
        {
            // An ID missing from the list reads as false.
            var item = _viewToolItems.FirstOrDefault(a => a.ID == id);
            if (item == null) { return false; }
            return Convert.ToBoolean(item.Value);
        }

        public string GetViewToolItemStr(PlotViewToolID id)
        {
            // An ID missing from the list reads as an empty string.
            var item = _viewToolItems.FirstOrDefault(a => a.ID == id);
            if (item == null) { return ""; }
            return item.Value.ToString();
        }

        public void SetViewToolItem(PlotViewToolID id, object value)
        {
            var item = _viewToolItems.FirstOrDefault(a => a.ID == id);
            // An unknown ID is ignored. Only YLablesSelect takes effect at once, through the Y
            // refit; the other flags apply on the next UpdateView.
            if (item == null) { return; }
            item.Value = value;

            if (id == PlotViewToolID.YLablesSelect)
            {
                ModelAutoYAxis(Model, UsrCfg);
            }
        }

        public RespMsg UpdateData(DataInfo info, ChannelDataPackage data)
        {
            RespMsg resp = new RespMsg();
            try
            {
                // Info and channel data are stored before the algorithm check. An exception after
                // this point leaves them set even though Result stays false.
                ChromInfo = info;
                ChanData = data;
                if (data.Algorithm != null)
                {
                    Algorithm = data.Algorithm as ChromAlgorithm;
                }
                UpdateView();
                resp.Result = true;
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message;
                Log.Error(ex);
            }
            return resp;
        }


        /// <summary>
        /// Clearing the annotations also removes them from the shared model when the manager came
        /// from Create. A null Model throws here; the exception is caught and logged.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (Controller != null)
                {
                    Controller.UnbindAll();
                }
                Model.Annotations.Clear();
                ((IPlotModel)Model).AttachPlotView(null);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }


        /// <summary>
        /// Keeps peaks whose begin and end times strictly enclose the clicked time. A peak is
        /// dropped when the click lies below both of its base values, or above its apex as read
        /// from Series[1] at apexIndex. Among the kept peaks, the one with the nearest apex time
        /// wins, and ties keep the earlier one. With apexes at 2.0 and 2.6 and a click at 2.4, the
        /// distances are 0.4 and 0.2, so the second is chosen. Returns -1 when no peak is kept;
        /// otherwise the winner's index in the original list, found with ==.
        /// </summary>
        private int GetSelectedPeakIndex(List<PeakStruct> peaks, double y,
            double time, ScreenPoint point)
        {
            var tempSeries = Model.Series[0];
            var lineRaw = Model.Series[1] as LineSeries;

            List<PeakStruct> foundPeaks = peaks.FindAll(a =>
            {
                if (a.beginBase > y && a.endBase > y) { return false; }
                if (lineRaw.Points[a.apexIndex].Y < y) { return false; }
                if (a.beginTime < time && a.endTime > time) { return true; }
                return false;
            });
            if (foundPeaks.Count == 0) { return -1; }

            //找离x坐标最近的一个
            var nearestPeak = foundPeaks[0];
            foreach (var item in foundPeaks)
            {
                if (Math.Abs(nearestPeak.apexTime - time) > Math.Abs(item.apexTime - time))
                {
                    nearestPeak = item;
                }
            }

            Algorithm.CalcPeakAreaSeries(ref _selectArea, nearestPeak);

            return peaks.FindIndex(a => a == nearestPeak);
        }

        /// <summary>
        /// Does nothing while no model is set.
        /// </summary>
        public void ResetPlotView(bool reset, double minX, double maxX, double minY, double maxY)
        {
            if (Model != null)
            {
                ResetPlotView(Model, reset, minX, maxX, minY, maxY);
            }
        }

        public static void ResetPlotView(PlotModel Model, bool reset, double minX, double maxX, double minY, double maxY)
        {
            try
            {
                // Resetting clears both axes back to their automatic ranges, ignoring the limits
                // passed in.
                if (reset)
                {
                    Model.ResetAllAxes();
                    Model.ResetAllAxes();
                }
                else
                {
                    // A maximum of exactly 0 means "reset this axis", so a range ending at 0
                    // cannot be zoomed to. For example, (false, 1, 5, 0, 0) zooms X to 1..5 and
                    // resets Y.
                    if (maxX != 0) { Model.Axes[0].Zoom(minX, maxX); }
                    else
                    {
                        Model.Axes[0].Reset();
                        Model.Axes[0].Reset();
                    }
                    if (maxY != 0)
                    {
                        Model.Axes[1].Zoom(minY, maxY);
                    }
                    else
                    {
                        Model.Axes[1].Reset();
                        Model.Axes[1].Reset();
                    }
                }
                // Invalidating with true makes OxyPlot recompute data ranges before redrawing.
                Model.InvalidatePlot(true);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns the live annotation, so any change to it shows on the next redraw.
        /// </summary>
        public RectangleAnnotation GetHighLightBar()
        {
            return _plotHighlight;
        }

        public void UpdateView()
        {
            try
            {
                if (Model == null) { return; }

                var manualSettings = ProChromCfg.GetInstance().UsrCfg.MultiPlotCfg;
                // Any non-zero manual offset in the shared multi-plot configuration means the
                // displayed curve may be shifted away from the raw data, which affects where peak
                // labels go.
                bool hasMultiPlotManualCfg = manualSettings.XOffset != 0 || manualSettings.YOffset != 0;

                var model = Model;
                // Clearing drops every annotation, including any added from outside, before the
                // highlight band and peak labels are rebuilt.
                model.Annotations.Clear();
                model.Annotations.Add(_plotHighlight);
                if (GetViewToolItemBool(PlotViewToolID.PlotGridShow))
                {
                    model.Axes[0].MajorGridlineStyle = LineStyle.Solid;
                    model.Axes[0].MinorGridlineStyle = LineStyle.Solid;
                    model.Axes[1].MajorGridlineStyle = LineStyle.Solid;
                    model.Axes[1].MinorGridlineStyle = LineStyle.Solid;
                }
                else
                {
                    model.Axes[0].MajorGridlineStyle = LineStyle.None;
                    model.Axes[0].MinorGridlineStyle = LineStyle.None;
                    model.Axes[1].MajorGridlineStyle = LineStyle.None;
                    model.Axes[1].MinorGridlineStyle = LineStyle.None;
                }


                if (GetViewToolItemBool(PlotViewToolID.PeakNameShow)
                    && ChanData != null && ChanData.Results.List.Count > 0)
                {
                    // The series to label is the one whose title equals the raw path's file name
                    // without extension, after trailing slashes are trimmed; "/data/run01.raw/"
                    // matches a series titled "run01".
                    var linename = Path.GetFileNameWithoutExtension(ChromInfo.RawPath.TrimEnd('/'));
                    var series = model.Series.FirstOrDefault(a => a.Title == linename);
                    if (series != null)
                    {
                        var lineSeries = series as LineSeries;
                        foreach (var peak in ChanData.Results.List)
                        {

                            if (!string.IsNullOrWhiteSpace(peak.name))
                            {
                                // Unnamed peaks and valleys get no label.
                                if (peak.peakType == PeakType.valley) { continue; }

                                string peakNote = "";
                                peakNote = peak.name;

                                double peakTime = peak.apexTime;
                                //当进行图像的手动偏移时需要重新计算x坐标点
                                if (hasMultiPlotManualCfg && lineSeries.Points.Count > 0 && ChanData.Plot.RawLine.Points.Count > 0)
                                {
                                    // Shifts the label by the gap between the displayed curve's
                                    // first X and the raw line's first X. If the display starts at
                                    // 0.5, the raw line at 0.2 and the apex is at 3.0, the label
                                    // goes to 3.3.
                                    peakTime += lineSeries.Points[0].X - ChanData.Plot.RawLine.Points[0].X;
                                }

                                double apexYValue = double.MinValue;
                                //这里给一个默认值。
                                OxyColor seriesTextColor = OxyColor.Parse(UsrCfg.PeakNameFont.Color);

                                // A label is added only when apexIndex lies inside the displayed
                                // series. The apex height is read from that series at the same
                                // index, and its color replaces the font color.
                                if (lineSeries != null && lineSeries.Points.Count > peak.apexIndex)
                                {
                                    apexYValue = lineSeries.Points[peak.apexIndex].Y;
                                    seriesTextColor = lineSeries.Color;
                                    // A short dark green arrow pointing down onto the apex; it has
                                    // no text of its own.
                                    model.Annotations.Add(new ArrowAnnotation()
                                    {
                                        StrokeThickness = 1,
                                        ArrowDirection = new OxyPlot.ScreenVector(0, 10),
                                        EndPoint = new DataPoint(peakTime, apexYValue),
                                        HeadLength = 3,
                                        HeadWidth = 3,
                                        Veeness = 1,
                                        Color = OxyColors.DarkGreen,
                                        Text = "",
                                        FontSize = 10,
                                        TextRotation = 270,
                                        TextVerticalAlignment = OxyPlot.VerticalAlignment.Top,
                                        TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Left
                                    });

                                    // A transparent vertical line from the apex carries the peak
                                    // name. The leading wide spaces set the text off from the
                                    // line.
                                    model.Annotations.Add(new LineExAnnotation()
                                    {
                                        Type = LineAnnotationType.Vertical,
                                        X = peakTime,
                                        MaximumY = apexYValue,
                                        Color = OxyColors.Transparent,
                                        Text = $"　　{peakNote}",
                                        TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Left,
                                        TextVerticalAlignment = OxyPlot.VerticalAlignment.Middle,
                                        ShowTextOnTop = UsrCfg.PeakInfoOnTop,
                                        FontSize = UsrCfg.PeakNameFont.Size,
                                        FontWeight = UsrCfg.PeakNameFont.FontWeight,
                                        TextColor = seriesTextColor,
                                    });
                                }
                            }
                        }
                    }
                }

                model.InvalidatePlot(true);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// 改变绘图区的交互方式
        /// </summary>
        /// <param name="manType"></param>
        public void ChangeManualType(MultiPlotEventType manType)
        {
            // Each mode rebinds only the single left click without modifiers and the touch
            // gesture. The left double-click reset, the Ctrl and right-button pans and the right
            // double-click stay bound. Any other type leaves both the bindings and
            // CurrentEventType unchanged.
            try
            {
                switch (manType)
                {
                    case MultiPlotEventType.MPEventOnRectangle:
                        {
                            CurrentEventType = manType;
                            Controller.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None);
                            Controller.BindMouseDown(OxyMouseButton.Left, PlotCommands.ZoomRectangle);
                            Controller.UnbindTouchDown();
                            Controller.BindTouchDown(PlotCommands.PanZoomByTouch);
                        }
                        break;
                    case MultiPlotEventType.MPEventOnAlignment:
                        {
                            CurrentEventType = manType;
                            Controller.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None);
                            Controller.BindMouseDown(OxyMouseButton.Left, PlotClick);
                            Controller.UnbindTouchDown();
                            Controller.BindTouchDown(TouchClick);
                        }
                        break;

                    default:
                        break;
                }
                if (SetCursor != null)
                {
                    SetCursor(CurrentEventType);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        private void PlotView1_RDClickPressed(object sender, ClickEventArgs e)
        {
            try
            {
                var xAxis = Model.Axes[0];
                var yAxis = Model.Axes[1];
                // Linear inverse transform, screen position divided by scale plus offset, turning
                // the click into a data X value.
                double xValue = e.ClickPoint.X / xAxis.Scale + xAxis.Offset;
                double yValue = e.ClickPoint.Y / yAxis.Scale + yAxis.Offset;

                double xMinimum = _plotHighlight.MinimumX;
                double xMaximum = _plotHighlight.MaximumX;
                // The band is cleared first, so a click outside every named peak removes the
                // highlight.
                _plotHighlight.MinimumX = 0;
                _plotHighlight.MaximumX = 0;

                SelectPeakName = "";
                int SelectPeakIndex = -1;

                var list = ChanData.Results.List;

                // Picks the first named peak whose open time interval contains the click. With
                // peak A at 1.0–2.0 and peak B at 1.8–3.0, a click at 1.9 selects A.
                for (int i = 0; i < list.Count; i++)
                {
                    var peak = list[i];
                    if (peak.beginTime < xValue && peak.endTime > xValue &&
                        !string.IsNullOrEmpty(peak.name))
                    {//选中的峰则需要高亮
                        _plotHighlight.MinimumX = peak.beginTime;
                        _plotHighlight.MaximumX = peak.endTime;
                        SelectPeakName = peak.name;
                        SelectPeakIndex = i;
                        break;
                    }
                }

                // Peak is null when nothing was selected, so receivers must check Index against
                // -1.
                PeakEventArgs args = new PeakEventArgs()
                {
                    Index = SelectPeakIndex,
                    Peak = SelectPeakIndex == -1 ? null : list[SelectPeakIndex],
                };
                if (PlotEventCallBack != null)
                {
                    PlotEventCallBack(PlotEventID.PlotSelectPeak, args);
                }
                // Redrawing shows the moved or cleared highlight band.
                UpdateView();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        private void PlotView1_ClickPressed(object sender, ClickEventArgs e)
        {
            try
            {
                var xAxis = Model.Axes[0];
                var yAxis = Model.Axes[1];
                double xValue = e.ClickPoint.X / xAxis.Scale + xAxis.Offset;
                double yValue = e.ClickPoint.Y / yAxis.Scale + yAxis.Offset;

                // Alignment is one-shot: after a single aligning click, the manager goes back to
                // rectangle zoom.
                switch (CurrentEventType)
                {
                    case MultiPlotEventType.MPEventOnAlignment:
                        {
                            AlignBaseline(xValue);
                            ChangeManualType(MultiPlotEventType.MPEventOnRectangle);
                        }
                        break;

                    default:
                        break;
                }

                // The callback runs on every handled left click, whatever the mode.
                if (PlotEventCallBack != null)
                {
                    PlotEventCallBack(PlotEventID.PlotClick, e);
                }

                UpdateView();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        /// <summary>
        /// Moves every series after Series[0] up or down by a fixed amount so it meets Series[0] at
        /// the first point past x. If the reference's first point past x has Y 10 and another
        /// series' has Y 7, that series is raised by 3. Because DataPoint is a struct, Find returns
        /// a point with Y 0 when no point lies past x. The method does not invalidate the plot; its
        /// caller's UpdateView does.
        /// </summary>
        private void AlignBaseline(double x)
        {
            if (Model.Series.Count == 0) { return; }
            var xAxis = Model.Axes[0];

            var baseLine = Model.Series[0] as LineSeries;
            //找X轴坐标后第一个点,通过这个点来判断Y轴位置
            var firstDataPs = baseLine.Points.Find(a => a.X > x);

            for (int i = 1; i < Model.Series.Count; i++)
            {
                var series = Model.Series[i] as LineSeries;
                //找X轴坐标后第一个点,通过这个点来判断Y轴位置
                var d_firstDataPs = series.Points.Find(a => a.X > x);

                var deltaY = firstDataPs.Y - d_firstDataPs.Y;
                for (int j = 0; j < series.Points.Count; j++)
                {
                    // DataPoint is immutable, so each point is replaced with a shifted copy.
                    series.Points[j] = new DataPoint(series.Points[j].X, series.Points[j].Y + deltaY);
                }
            }
        }
    }
}
