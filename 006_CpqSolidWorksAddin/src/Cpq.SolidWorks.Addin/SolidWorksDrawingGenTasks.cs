/*
 * Three drawing tasks that each take the active SolidWorks drawing, pick a view on its current
 * sheet by the task's "viewName" property, act on that view and return a TaskRunResult. All three
 * follow the same path: TryDrawing gets the drawing from the shared SolidWorksHost.App, FindView
 * resolves the view, and Ok or Fail build the result. Exceptions raised inside the try blocks
 * become failed results carrying the task name and the exception message.
 */
using System;
using System.Globalization;
using Cpq.Core.GenerationTasks;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Cpq.SolidWorks.Addin
{
    /// <summary>Типовые задачи чертежа: доп. обработка view-сценариев.</summary>
    public static class SolidWorksDrawingGenTasks
    {
        /// <summary>
        /// Activates the resolved view, then calls AutoDimension on the drawing with all five
        /// arguments zero; Ok reports the view's own name, which can differ in case from viewName
        /// or be the fallback first view.
        /// </summary>
        public static TaskRunResult AutoArrangeDimensions(CadGenTask task, TaskRunContext ctx)
        {
            if (!TryDrawing(ctx, out var draw, out var err)) return Fail(err);
            var viewName = Prop(task, "viewName");
            try
            {
                var view = FindView(draw, viewName);
                if (view == null) return Fail("view not found: " + (viewName ?? "(active)"));
                draw.ActivateView(view.Name);
                draw.AutoDimension(0, 0, 0, 0, 0);
                return Ok("AutoArrangeDimensions view=" + view.Name);
            }
            catch (Exception ex) { return Fail("AutoArrangeDimensions: " + ex.Message); }
        }

        /// <summary>
        /// Activates the view and passes the options object the drawing creates to AutoBalloon5; a
        /// null options object ends in Fail before AutoBalloon5 is called.
        /// </summary>
        public static TaskRunResult AutoBalloonView(CadGenTask task, TaskRunContext ctx)
        {
            if (!TryDrawing(ctx, out var draw, out var err)) return Fail(err);
            var viewName = Prop(task, "viewName");
            try
            {
                var view = FindView(draw, viewName);
                if (view == null) return Fail("view not found: " + (viewName ?? "(active)"));
                draw.ActivateView(view.Name);
                var opts = draw.CreateAutoBalloonOptions();
                if (opts == null) return Fail("CreateAutoBalloonOptions returned null");
                draw.AutoBalloon5(opts);
                return Ok("AutoBalloonView view=" + view.Name);
            }
            catch (Exception ex) { return Fail("AutoBalloonView: " + ex.Message); }
        }

        /// <summary>
        /// Sets ScaleDecimal only when "scale" parses in the invariant culture to a positive
        /// number, so "0.5" applies but "0" or "1,5" leaves the scale as it was; UseSheetScale is
        /// set to 0 whenever the view is found, even with no new scale.
        /// </summary>
        public static TaskRunResult RescaleAndPositionView(CadGenTask task, TaskRunContext ctx)
        {
            if (!TryDrawing(ctx, out var draw, out var err)) return Fail(err);
            var viewName = Prop(task, "viewName");
            try
            {
                var view = FindView(draw, viewName);
                if (view == null) return Fail("view not found: " + (viewName ?? "(active)"));
                if (task.Properties.TryGetValue("scale", out var sc) &&
                    double.TryParse(sc, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale) && scale > 0)
                    view.ScaleDecimal = scale;
                view.UseSheetScale = 0;
                return Ok("RescaleAndPositionView view=" + view.Name);
            }
            catch (Exception ex) { return Fail("RescaleAndPositionView: " + ex.Message); }
        }

        /// <summary>
        /// Reads the active document from SolidWorksHost.App; a missing host and a non-drawing
        /// document give the same error text, and on success error stays empty.
        /// </summary>
        static bool TryDrawing(TaskRunContext ctx, out IDrawingDoc draw, out string error)
        {
            draw = null; error = "";
            var doc = SolidWorksHost.App?.IActiveDoc2;
            draw = doc as IDrawingDoc;
            if (draw == null) { error = "active document is not a drawing"; return false; }
            return true;
        }

        /// <summary>
        /// Searches only the current sheet: a blank name selects the first IView in the array, a
        /// given name must match case-insensitively, and an unmatched name returns null rather than
        /// falling back.
        /// </summary>
        static IView FindView(IDrawingDoc draw, string name)
        {
            var sheet = draw.IGetCurrentSheet() as ISheet;
            if (!(sheet?.GetViews() is object[] vs)) return null;
            IView first = null;
            foreach (var item in vs)
            {
                if (!(item is IView v)) continue;
                if (first == null) first = v;
                if (!string.IsNullOrWhiteSpace(name) &&
                    string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase)) return v;
            }
            return string.IsNullOrWhiteSpace(name) ? first : null;
        }

        /// <summary>
        /// Missing and whitespace-only values both become null, which the callers show as
        /// "(active)".
        /// </summary>
        static string Prop(CadGenTask task, string key)
            => task.Properties.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;

        /// <summary>
        /// Pairs Ok true with status "ok", as Fail pairs false with "failed".
        /// </summary>
        static TaskRunResult Ok(string detail) => new TaskRunResult { Ok = true, Status = "ok", Detail = detail };

        static TaskRunResult Fail(string detail) => new TaskRunResult { Ok = false, Status = "failed", Detail = detail };
    }
}
