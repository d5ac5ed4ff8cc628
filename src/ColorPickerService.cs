/*
 * Shows a GTK color chooser on a worker thread and turns its choice into a System.Drawing.Color,
 * which is either returned to the caller or applied to the selected cubes. PickColor does the core
 * work: it clears lastColor, runs the modal dialog, and on every "rgba" change fires either
 * setColor or a caller-supplied callback. ColorInteractionPlugin and ColorInteractionWS wrap
 * PickColor behind the shared InteractionStarted flag, so a call made while another is open does
 * not open a second dialog. ColorInteractionWS then recolors the selection on the main thread and
 * records history. Cube transparency is stored as one minus alpha/255.
 */
using System.Drawing;
using System.Numerics;
using Gtk;

namespace OpenGLBrickPile
{
    internal class ColorPickerService
    {
        /// <summary>
        /// Holds the most recent color taken from the dialog; reset to null when a dialog opens and
        /// when it closes without OK, so callers treat null as "cancelled".
        /// </summary>
        public static Color? lastColor = null;
        /// <summary>
        /// True while ColorInteractionPlugin or ColorInteractionWS has a dialog open; at that time
        /// the plugin returns its input color unchanged and the WS variant does nothing.
        /// </summary>
        public static bool InteractionStarted = false;

        /// <summary>
        /// Runs on every PickColor call. The Gtk folder beside the executable is moved only when
        /// the LocalApplicationData target does not exist yet, and all GLib default logging is
        /// routed to a handler that discards it.
        /// </summary>
        public static void init()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gtk");
            if (!Directory.Exists(path) && Directory.Exists(Program.exePath + "/Gtk"))
            {
                Directory.Move(Program.exePath + "/Gtk", path);
            }
            GLib.Log.SetDefaultHandler(SuppressGtkWarnings);
        }

        /// <summary>
        /// selcolor both seeds the dialog and serves as the fallback result. Any exception inside
        /// is swallowed, so the caller still gets a color.
        /// </summary>
        public static async Task<Color> PickColor(Color? selcolor, Action<ColorChooserDialog>? act = null)
        {
            lastColor = null;
            try
            {
                init();
                await Task.Run(() =>
                {
                    Application.Init();

                    using (Gtk.ColorChooserDialog colorDialog = new Gtk.ColorChooserDialog("Choose a Color", null))
                    {

                        if (selcolor != null)
                        {
                            Color color = (Color)selcolor;
                            // Scales 0–255 channels to GTK's 0–1 range, e.g. R=128 becomes about
                            // 0.502.
                            var rgba = new Gdk.RGBA
                            {
                                Red = color.R / 255.0,
                                Green = color.G / 255.0,
                                Blue = color.B / 255.0,
                                Alpha = color.A / 255.0 // Set the alpha value
                            };
                            colorDialog.Rgba = rgba;
                        }

                        colorDialog.KeepAbove = true;

                        // Without a callback, each change goes through OnColorChanged to setColor,
                        // which keeps lastColor and the moving-cube preview current. With a
                        // callback, the callback is the only handler and has to set lastColor
                        // itself.
                        if (act == null)
                        {
                            colorDialog.AddNotification("rgba", OnColorChanged);
                        }
                        else
                        {
                            colorDialog.AddNotification("rgba", (sender, args) => act.Invoke((ColorChooserDialog)sender));
                        }
                        colorDialog.Show();
                        // With a callback, OK adds nothing; lastColor already holds the value the
                        // callback set on the last change, or null when nothing changed.
                        if (colorDialog.Run() == (int)ResponseType.Ok)
                        {
                            if (act == null)
                                setColor(colorDialog);
                        }
                        else
                            lastColor = null;
                        // Pumping pending events after Destroy lets the window actually close
                        // before the task finishes.
                        colorDialog.Hide();
                        colorDialog.Destroy();
                        while (Application.EventsPending()) Application.RunIteration();
                    }
                });
            }
            catch { }
            // E.g. a cancelled dialog opened with a null selcolor yields Color.Black.
            return lastColor ?? selcolor ?? Color.Black;
        }

        public static async Task<Color> ColorInteractionPlugin(Color color, Action<Color> act)
        {
            if (!InteractionStarted)
            {
                InteractionStarted = true;
                // The callback rebuilds a Color on each change, stores it in lastColor and hands
                // it to act for a live preview. On Cancel, lastColor is cleared, so the original
                // color comes back.
                Color pickedColor = await PickColor(color, colorDialog =>
                {
                    double red = colorDialog.Rgba.Red;
                    double green = colorDialog.Rgba.Green;
                    double blue = colorDialog.Rgba.Blue;
                    // extract alpha from colorDialog
                    double alpha = colorDialog.Rgba.Alpha;
                    // Casting truncates, so alpha 0.5 becomes 127, not 128.
                    lastColor = System.Drawing.Color.FromArgb(
                        (int)(alpha * 255.0),
                        (int)(red * 255.0),
                        (int)(green * 255.0),
                        (int)(blue * 255.0)
                    );
                    if (lastColor != null)
                        act((Color)lastColor);
                });
                InteractionStarted = false;
                return pickedColor;
            }
            return color;
        }

        /// <summary>
        /// Declared async void, so callers cannot await it or observe its completion. The first
        /// selected cube's color seeds the dialog.
        /// </summary>
        public static async void ColorInteractionWS()
        {
            if (!InteractionStarted)
            {
                InteractionStarted = true;
                Color? selectedColor = null;
                if (Cube.SelectedCubeUIDS.Count > 0)
                {
                    Cube.cubeTemplate cubeTemplate = Cube.getList()[Cube.SelectedCubeUIDS[0]];
                    // Transparency 0 means opaque; Transparency 0.25 gives 255 - 63.75 = 191.25,
                    // truncated to alpha 191.
                    selectedColor = Color.FromArgb((int)(255f - cubeTemplate.Transparency * 255f), (int)cubeTemplate.R, (int)cubeTemplate.G, (int)cubeTemplate.B);
                }
                await PickColor(selectedColor, null);
                // Here lastColor is null only when the dialog was cancelled or an exception was
                // swallowed, and then the cubes are left untouched.
                if (lastColor != null)
                {
                    Color lastC = (Color)lastColor;
                    // The old values are collected before setColor and setTransparency run, so
                    // oldcols holds the colors from before the change.
                    Program.QueueMainThreadAction(() =>
                    {
                    var cubelist = Cube.getList();
                    List<float> oldcols = new List<float>();
                    List<float> newcols = new List<float>();
                    // Each selected cube adds four floats in the order R, G, B, Transparency to
                    // both lists, keeping the two lists aligned.
                    foreach (var UID in Cube.SelectedCubeUIDS)
                    {
                        Cube.cubeTemplate cubeTemplate = cubelist[UID];
                        oldcols.Add(cubeTemplate.R);
                        oldcols.Add(cubeTemplate.G);
                        oldcols.Add(cubeTemplate.B);
                        oldcols.Add(cubeTemplate.Transparency);
                        newcols.Add(lastC.R);
                        newcols.Add(lastC.G);
                        newcols.Add(lastC.B);
                        newcols.Add(1 - lastC.A/255f);
                    }
                    Cube.setColor(Cube.SelectedCubeUIDS, lastC);
                    Cube.setTransparency(Cube.SelectedCubeUIDS, 1-lastC.A/255f);
                    HistoryService.writeHistory("History", Cube.SelectedCubeUIDS, "colorPicker", oldcols, newcols);
                    });
                }
                InteractionStarted = false;
            }
            return;
        }


        /// <summary>
        /// Its empty body drops every GLib log message, which keeps GTK warnings out of the output.
        /// </summary>
        private static void SuppressGtkWarnings(string domain, GLib.LogLevelFlags level, string message)
        {
        }

        /// <summary>
        /// Runs on the dialog thread. It converts the dialog's current RGBA into lastColor, writes
        /// the same color and 1 - alpha into every entry of Cube.MovingColors and
        /// Cube.MovingTransparencies, then queues clearFrontLineVBO on the main thread.
        /// </summary>
        private static void setColor(ColorChooserDialog colorDialog)
        {
            double red = colorDialog.Rgba.Red;
            double green = colorDialog.Rgba.Green;
            double blue = colorDialog.Rgba.Blue;
            // extract alpha from colorDialog
            double alpha = colorDialog.Rgba.Alpha;
            lastColor = System.Drawing.Color.FromArgb(
                (int)(alpha * 255.0),
                (int)(red * 255.0),
                (int)(green * 255.0),
                (int)(blue * 255.0)
            );
            for (int i = 0; i < Cube.MovingColors.Count; i++)
            {
                Cube.MovingColors[i] = new Vector3((float)red, (float)green, (float)blue);
            }
            for (int i = 0; i < Cube.MovingTransparencies.Count; i++)
            {
                Cube.MovingTransparencies[i] = (1 - (float)alpha);
            }
            Program.QueueMainThreadAction(() => { Program.clearFrontLineVBO(); });

        }

        /// <summary>
        /// Exceptions are swallowed so a failure in setColor does not escape into GTK's
        /// notification dispatch.
        /// </summary>
        private static void OnColorChanged(object? sender, GLib.NotifyArgs args)
        {
            try
            {
                var colorDialog = sender as Gtk.ColorChooserDialog;
                if (colorDialog != null)
                    setColor(colorDialog);
            }
            catch
            { }
        }
    }
}
