/*
 * Draws a wireframe head with GDI+ and turns it by the yaw, pitch and roll it is given. The
 * constructor builds the head once as polylines on a unit sphere. UpdateOrientation stores new
 * angles from any thread and queues a repaint on the UI thread. OnPaint passes each point through
 * Project and draws every segment bright or dim by its depth. The single shared instance comes
 * from getInstance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TordaVan.EffectControls.HeadTracking
{
    /// <summary>
    /// 頭部追蹤 3D 檢視：以 GDI+ 畫出依 yaw、pitch、roll 轉動的線框頭部。全程式共用一個實例。
    /// </summary>
    public class ThreeDViewer : UserControl
    {
        /// <summary>
        /// Created by the first getInstance call and not replaced afterwards.
        /// </summary>
        private static ThreeDViewer instance;

        /// <summary>
        /// The head as polylines of points on a unit sphere: x right, y up, z towards the viewer.
        /// </summary>
        private readonly List<double[][]> wireHead = new List<double[][]>();

        /// <summary>
        /// Angles in degrees, written by UpdateOrientation on any thread and read by Project while
        /// painting on the UI thread, hence volatile.
        /// </summary>
        private volatile int yaw, pitch, roll;
        /// <summary>
        /// Pen width multiplier, 1 until UpdateScaleFactor runs; at 144 DPI it is 1.5, so front
        /// lines become 2.25 pixels wide.
        /// </summary>
        private float scaleFactor = 1.0f;

        public static ThreeDViewer getInstance()
        {
            if (instance == null)
            {
                instance = new ThreeDViewer();
            }
            return instance;
        }

        private ThreeDViewer()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.Black;
            // Points per circle; each polyline holds n + 1 of them because the last one, at 2π,
            // repeats the first and closes the loop.
            const int n = 24;
            // Four meridians and three parallels make the skull.
            for (int m = 0; m < 4; m++)
            {
                var line = new double[n + 1][];
                for (int i = 0; i <= n; i++)
                {
                    // b turns each meridian about the y axis by 0, 45, 90 and 135 degrees; b = 0
                    // gives the circle in the y-z plane through the face.
                    double a = 2 * Math.PI * i / n, b = Math.PI * m / 4;
                    line[i] = new[] { Math.Sin(a) * Math.Sin(b), Math.Cos(a), Math.Sin(a) * Math.Cos(b) };
                }
                wireHead.Add(line);
            }
            foreach (double y in new[] { -0.5, 0.0, 0.5 })
            {
                var line = new double[n + 1][];
                // Radius of the sphere's slice at height y: for y = 0.5 it is about 0.866.
                double r = Math.Sqrt(1 - y * y);
                for (int i = 0; i <= n; i++)
                {
                    double a = 2 * Math.PI * i / n;
                    line[i] = new[] { r * Math.Cos(a), y, r * Math.Sin(a) };
                }
                wireHead.Add(line);
            }
            // Nose and both ears show which way the head faces.
            wireHead.Add(new[] { new[] { 0, 0.15, 0.99 }, new[] { 0, -0.2, 1.3 }, new[] { 0, -0.3, 0.95 } });
            wireHead.Add(new[] { new[] { 1.0, 0.2, 0 }, new[] { 1.15, 0.1, -0.1 }, new[] { 1.15, -0.2, -0.1 }, new[] { 1.0, -0.25, 0 } });
            wireHead.Add(new[] { new[] { -1.0, 0.2, 0 }, new[] { -1.15, 0.1, -0.1 }, new[] { -1.15, -0.2, -0.1 }, new[] { -1.0, -0.25, 0 } });
        }

        /// <summary>
        /// 依視窗的 DPI 設定線寬倍率。
        /// </summary>
        public void UpdateScaleFactor(System.Windows.Window window)
        {
            scaleFactor = (float)System.Windows.Media.VisualTreeHelper.GetDpi(window).DpiScaleX;
            Invalidate();
        }

        /// <summary>
        /// 設定頭部角度 (度)。可由任何執行緒呼叫；角度有變時重畫。
        /// </summary>
        public void UpdateOrientation(int yaw, int pitch, int roll)
        {
            // Unchanged angles need no repaint.
            if (this.yaw == yaw && this.pitch == pitch && this.roll == roll)
                return;
            this.yaw = yaw;
            this.pitch = pitch;
            this.roll = roll;
            // Without a window handle BeginInvoke would throw; the first paint reads the stored
            // angles anyway.
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(Invalidate));
            }
        }

        /// <summary>
        /// Turns a point by roll (about z), then pitch (about x), then yaw (about y), and
        /// projects it orthographically; z is kept for the depth shading.
        /// </summary>
        private PointF Project(double[] p, float cx, float cy, float r, out double z)
        {
            // For roll 90, point (1, 0, 0) becomes (0, 1, 0).
            double c = Math.Cos(roll * Math.PI / 180), s = Math.Sin(roll * Math.PI / 180);
            double x = p[0] * c - p[1] * s, y = p[0] * s + p[1] * c;
            z = p[2];
            c = Math.Cos(pitch * Math.PI / 180); s = Math.Sin(pitch * Math.PI / 180);
            double y2 = y * c - z * s;
            z = y * s + z * c;
            c = Math.Cos(yaw * Math.PI / 180); s = Math.Sin(yaw * Math.PI / 180);
            // With pitch and roll 0 and yaw 90, a point (0, 0, 1) moves to x2 = 1, z = 0, so the
            // face turns to the screen's right.
            double x2 = x * c + z * s;
            z = -x * s + z * c;
            // Screen y grows downward, so y2 is subtracted.
            return new PointF(cx + (float)x2 * r, cy - (float)y2 * r);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            float cx = ClientSize.Width / 2f, cy = ClientSize.Height / 2f;
            // The unit sphere spans 70% of the smaller half-size: a 400 by 300 client gives centre
            // (200, 150) and r = 105.
            float r = Math.Min(cx, cy) * 0.7f;
            using (var front = new Pen(Color.LightGreen, 1.5f * scaleFactor))
            using (var back = new Pen(Color.DarkGreen, 1.0f * scaleFactor))
            {
                foreach (var line in wireHead)
                {
                    // lastZ carries the depth of a segment's first end, so each segment is judged
                    // by the mean depth of its two ends.
                    PointF last = Project(line[0], cx, cy, r, out double lastZ);
                    for (int i = 1; i < line.Length; i++)
                    {
                        PointF next = Project(line[i], cx, cy, r, out double z);
                        // Segments facing away from the viewer are drawn dimmer.
                        e.Graphics.DrawLine(lastZ + z >= 0 ? front : back, last, next);
                        last = next;
                        lastZ = z;
                    }
                }
            }
        }
    }
}
