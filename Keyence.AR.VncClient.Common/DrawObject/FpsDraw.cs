/*
 * Draws a block of red bold status text at the control's top-left corner on each repaint: a
 * measured frame rate, the image format, the binning ratio, the display scale and the image size,
 * one line every 15 pixels. The frame rate comes from a stopwatch that StartCounter restarts and
 * StopCounter halts. Each draw records the stopwatch's milliseconds in a sliding window and
 * divides the number of intervals by the window's time span. The font and brush are made once and
 * freed by Dispose.
 */
namespace Keyence.AR.VncClient.Common.DrawObject
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.Globalization;
    using System.Windows.Forms;

    internal class FpsDraw : VncClientControlDrawBase
    {
        private bool disposed;

        /// <summary>FPSカウンターの色</summary>
        private static readonly Color FPS_DRAW_COLOR = Color.Red;
        /// <summary>FPS表示名</summary>
        private const string FPS_DRAW_PUSH_FORMAT = "FPS : 0.0 (push)";
        private const string FPS_DRAW_PULL_FORMAT = "FPS : 0.0 (pull)";
        /// <summary>FPSフォントのスタイル</summary>
        private const FontStyle FPS_DRAW_FONT_STYLE = FontStyle.Bold;
        /// <summary>FPSカウンター表示X位置</summary>
        private const int FPS_DRAW_POSITION_X = 5;
        /// <summary>FPSカウンター表示Y位置</summary>
        private const int FPS_DRAW_POSITION_Y = 5;

        /// <summary>FPSの平均算出用のサンプル数</summary>
        private const int FPS_MOVING_AVERAGE_COUNT = 10;

        /// <summary>ミリ秒に対し倍率1000をかけることで1秒当たりを算出する</summary>
        private const double TIME_CONVERSION_FACTOR = 1000;

        /// <summary>FPSフォント</summary>
        private Font _fpsFont;
        /// <summary>ブラシ</summary>
        private SolidBrush _fpsBrush = new SolidBrush(FPS_DRAW_COLOR);
        /// <summary>FPSカウンター</summary>
        protected Stopwatch _fpsCounter = new Stopwatch();
        /// <summary>描画を実施した時間</summary>
        protected List<long> _drawingTimeCollection = new List<long>();

        /// <summary>
        /// <see cref="FpsDraw"/> クラスの
        /// 初期化済みの <see cref="FpsDraw"/> クラスのインスタンスを初期化します。
        /// </summary>
        /// <param name="ctrl">[in] FPS描画を行うコントロールのインスタンスを設定します。</param>
        public FpsDraw(UserControl ctrl)
        {
            // The bold font is copied from the control's font once, so later changes to the
            // control's font are not picked up.
            this._fpsFont = new Font(ctrl.Font, FPS_DRAW_FONT_STYLE);
        }

        /// <summary>
        /// マネージ リソースを解放します。
        /// </summary>
        /// <param name="disposing">マネージ リソースを解放する場合にはtrue、アンマネージ リソースのみを解放する場合にはfalse。</param>
        protected override void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                if (this._fpsBrush != null)
                {
                    this._fpsBrush.Dispose();
                    this._fpsBrush = null;
                }

                if (this._fpsFont != null)
                {
                    this._fpsFont.Dispose();
                    this._fpsFont = null;
                }
            }

            this.disposed = true;
        }

        /// <summary>
        /// Reset clears the elapsed time but not _drawingTimeCollection, so old timestamps stay in
        /// the window until they are pushed out.
        /// </summary>
        public void StartCounter()
        {
            this._fpsCounter.Reset();
            this._fpsCounter.Start();
        }

        /// <summary>
        /// While stopped, every draw records the same elapsed value; once the window holds only
        /// that value its span is 0 and the shown rate drops to 0.
        /// </summary>
        public void StopCounter()
        {
            this._fpsCounter.Stop();
        }

        /// <summary>
        /// 描画処理を呼び出します。
        /// </summary>
        /// <param name="sender">イベント発生元。</param>
        /// <param name="e">イベント データ。</param>
        protected override void OnUpdateViewImpl(object sender, VncClientControlDrawEventArgs e)
        {
            this.DrawFps(e);
        }

        /// <summary>
        /// FPSを描画します。
        /// </summary>
        /// <param name="e">描画用のイベント引数</param>
        private void DrawFps(VncClientControlDrawEventArgs e)
        {
            this.DrawFpsToClientArea(e);
        }

        /// <summary>
        /// コントロール上に１秒間あたりの描画数を描画します。
        /// </summary>
        /// <param name="e">描画用のイベント引数</param>
        private void DrawFpsToClientArea(VncClientControlDrawEventArgs e)
        {
            if (e.Graphics == null)
            {
                return;
            }

            var g = e.Graphics;

            this._drawingTimeCollection.Add(this._fpsCounter.ElapsedMilliseconds);

            // Drops the oldest timestamps so at most 11 remain, giving up to 10 intervals.
            while (this._drawingTimeCollection.Count > FPS_MOVING_AVERAGE_COUNT + 1)
            {
                this._drawingTimeCollection.RemoveAt(0);
            }

            double elapsedTime = 0;
            double calcFps = 0;
            if (this._drawingTimeCollection.Count > 0)
            {
                elapsedTime = this._drawingTimeCollection[this._drawingTimeCollection.Count - 1] - this._drawingTimeCollection[0];
            }

            // With one sample, or a span of 0 ms, calcFps stays 0 and no division by zero happens.
            if (elapsedTime > 0)
            {
                // For example 11 timestamps spanning 400 ms give 1000 * 10 / 400 = 25 frames per
                // second.
                calcFps = (TIME_CONVERSION_FACTOR * (this._drawingTimeCollection.Count - 1)) / elapsedTime;
            }

            // The shown rate never exceeds the frame rate reported by the library snapshot.
            var showFps = System.Math.Min(calcFps, e.VncLibInfo.Fps);
            var fpsStr = showFps.ToString(
                            e.VncLibInfo.IsEnablePullMode ? FPS_DRAW_PULL_FORMAT : FPS_DRAW_PUSH_FORMAT,
                            CultureInfo.InvariantCulture);
            g.DrawString(fpsStr, this._fpsFont, this._fpsBrush, FPS_DRAW_POSITION_X, FPS_DRAW_POSITION_Y);

            // For any other format the mode line is drawn as an empty string.
            var mode = string.Empty;
            switch (e.VncLibInfo.ImageFormat)
            {
                case VncImageFormat.Bitmap:
                    mode = "Bitmap";
                    break;
                case VncImageFormat.Jpeg:
                    mode = string.Format("Jpeg({0})", e.VncLibInfo.ImageQuality);
                    break;
            }

            g.DrawString(mode, this._fpsFont, this._fpsBrush, FPS_DRAW_POSITION_X, FPS_DRAW_POSITION_Y + 15);

            string[] strBinning = { "Unknown", "1/1", "1/4", "1/9", "1/16", "1/25(invalid)", "1/36(invalid)", "1/49(invalid)", "1/64" };
            // The ratio indexes the table directly; values at or past its end show Unknown.
            var binning = strBinning.Length > e.VncLibInfo.BinningRatio ? strBinning[e.VncLibInfo.BinningRatio] : "Unknown";

            g.DrawString(string.Format("Binning : {0}", binning), this._fpsFont, this._fpsBrush, FPS_DRAW_POSITION_X, FPS_DRAW_POSITION_Y + 30);

            string[] strDisplayScale = { "Fit", "0.125", "0.25", "0.5", "1", "2", "4", "8" };
            // The table follows the order of the VncDisplayScale members, so the enum's integer
            // value picks its label, with Fit at 0.
            var scale = strDisplayScale.Length > (int)e.VncLibInfo.DisplayScale ? strDisplayScale[(int)e.VncLibInfo.DisplayScale] : "Unknown";

            g.DrawString(string.Format("DisplayScale : {0}", scale), this._fpsFont, this._fpsBrush, FPS_DRAW_POSITION_X, FPS_DRAW_POSITION_Y + 45);

            var imageSize = e.LibDispInfo.ImageRectangle.Size;
            // Shows the image rectangle size, for example 640x480.
            var imageSizeStr = System.Convert.ToString(imageSize.Width) + "x" + System.Convert.ToString(imageSize.Height);
            g.DrawString(imageSizeStr, this._fpsFont, this._fpsBrush, FPS_DRAW_POSITION_X, FPS_DRAW_POSITION_Y + 60);
        }
    }
}
