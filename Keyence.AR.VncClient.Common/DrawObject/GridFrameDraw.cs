/*
 * Draws a grid over the displayed image. Auxiliary lines are spaced every 96 image pixels,
 * stepping outward from the image center in all four directions, and a center cross at twice the
 * line width is drawn last so it lies on top. Every line is given in image coordinates and mapped
 * to client coordinates without rotation or flip, so the spacing on screen follows the display
 * scale. The line width comes from the display scale, and one shared pen is reset to the needed
 * width and color before each line.
 */
namespace Keyence.AR.VncClient.Common.DrawObject
{
    using System;
    using System.Drawing;

    internal class GridFrameDraw : VncClientControlDrawBase
    {
        private bool disposed;

        /// <summary>センターラインカラー</summary>
        private static readonly Color GRID_COLOR_CENTER_LINE = Color.Gray;
        /// <summary>補助線カラー</summary>
        private static readonly Color GRID_COLOR_AUXILIARY_LINE = Color.DarkGray;

        /// <summary>グリッド幅</summary>
        private const int GRID_WIDTH = 96;

        /// <summary>ドローグリッド ペン</summary>
        private Pen _penDrawGrid = new Pen(GRID_COLOR_CENTER_LINE);

        public GridFrameDraw()
        {
            // 処理なし
            return;
        }

        /// <summary>
        /// マネージ リソースを解放します。
        /// </summary>
        /// <param name="disposing">マネージ リソースを解放する場合にはtrue、アンマネージ リソースのみを解放する場合にはfalse。</param>
        protected override void Dispose(bool disposing)
        {
            // A second Dispose call returns here; the pen is released only when disposing is true.
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                if (this._penDrawGrid != null)
                {
                    this._penDrawGrid.Dispose();
                    this._penDrawGrid = null;
                }
            }

            this.disposed = true;
        }

        /// <summary>
        /// 描画処理を呼び出します。
        /// </summary>
        /// <param name="sender">イベント発生元。</param>
        /// <param name="e">イベント データ。</param>
        protected override void OnUpdateViewImpl(object sender, VncClientControlDrawEventArgs e)
        {
            this.DrawGrid(e);
        }

        /// <summary>
        /// グリッド（罫線）を表示する
        /// </summary>
        /// <param name="e">描画用のイベント引数</param>
        private void DrawGrid(VncClientControlDrawEventArgs e)
        {
            if (e.Graphics == null)
            {
                return;
            }

            float start, end, penWidth;

            var imageSize = e.LibDispInfo.ImageRectangle.Size;
            // The value returned for the display scale is used directly as the pen width, and the
            // center lines use twice it.
            penWidth = this.CalcDrawFrameWidth(e.DispInfo.DispScale);

            // 横線(上半分)
            for (start = (imageSize.Height / 2f) - 1; 0 < start; start -= GRID_WIDTH)
            {
                this.DrawHorizontalGrid(
                    e,
                    GRID_COLOR_AUXILIARY_LINE,
                    penWidth,
                    new PointF(0, start),
                    new PointF(imageSize.Width, start));
            }

            // 横線(下半分)
            for (end = imageSize.Height / 2f; end < imageSize.Height; end += GRID_WIDTH)
            {
                // The lower half starts exactly at the center, where the thicker center line is
                // later drawn over it; for a height of 480 the rows are 240, 336 and 432.
                this.DrawHorizontalGrid(
                    e,
                    GRID_COLOR_AUXILIARY_LINE,
                    penWidth,
                    new PointF(0, end),
                    new PointF(imageSize.Width, end));
            }

            // 縦線(左半分)
            for (start = (imageSize.Width / 2f) - 1; 0 < start; start -= GRID_WIDTH)
            {
                // Same stepping for columns; a width of 640 gives 319, 223, 127 and 31 on the
                // left.
                this.DrawVerticalGrid(
                    e,
                    GRID_COLOR_AUXILIARY_LINE,
                    penWidth,
                    new PointF(start, 0),
                    new PointF(start, imageSize.Height));
            }

            // 縦線(右半分)
            for (end = imageSize.Width / 2f; end < imageSize.Width; end += GRID_WIDTH)
            {
                // Right-half columns for a width of 640 are 320, 416, 512 and 608; after these
                // loops the two center lines are drawn last so they cover the auxiliary lines at
                // the center.
                this.DrawVerticalGrid(
                    e,
                    GRID_COLOR_AUXILIARY_LINE,
                    penWidth,
                    new PointF(end, 0),
                    new PointF(end, imageSize.Height));
            }

            // 縦線(center線)
            var centerWidth = imageSize.Width / 2f;
            // 横線(center線)
            var centerHeight = imageSize.Height / 2f;

            // 横線(center線)
            this.DrawHorizontalGrid(
                e,
                GRID_COLOR_CENTER_LINE,
                penWidth * 2,
                new PointF(0, centerHeight),
                new PointF(imageSize.Width, centerHeight));

            // 縦線(center線)
            this.DrawVerticalGrid(
                e,
                GRID_COLOR_CENTER_LINE,
                penWidth * 2,
                new PointF(centerWidth, 0),
                new PointF(centerWidth, imageSize.Height));
        }

        /// <summary>
        /// 枠線の描画用フレームの太さを計算します
        /// </summary>
        /// <param name="displayScale">コントロール表示の倍率</param>
        /// <returns>枠線の描画用フレームの太さ</returns>
        private float CalcDrawFrameWidth(VncDisplayScale displayScale)
        {
            try
            {
                // 現在の表示倍率に対応する値を取得する
                return CoordinateConverter.GetVncDisplayScale(displayScale);
            }
            catch (ArgumentOutOfRangeException)
            {
                // Any display scale that the converter rejects with ArgumentOutOfRangeException
                // falls back to a width of 1.
                return 1.0f;
            }
        }

        /// <summary> 
        /// 水平の罫線を描画します
        /// </summary>
        /// <param name="e">描画用のイベント引数</param>
        /// <param name="drawColor">罫線の色</param>
        /// <param name="penWidth">罫線の幅</param>
        /// <param name="start">線の始点</param>
        /// <param name="end">線の終点</param>
        private void DrawHorizontalGrid(VncClientControlDrawEventArgs e, Color drawColor, float penWidth, PointF start, PointF end)
        {
            var imageSize = e.LibDispInfo.ImageRectangle.Size;
            // Mapped with no rotation or flip, independent of the rotation object used for code
            // frames.
            var newStart = CoordinateConverter.ConvertImageToClient(start, imageSize, e.DispInfo, RotateFlipType.RotateNoneFlipNone);
            var newEnd = CoordinateConverter.ConvertImageToClient(end, imageSize, e.DispInfo, RotateFlipType.RotateNoneFlipNone);
            // The shared pen is reconfigured on every call, so width and color must both be set
            // here before drawing.
            this._penDrawGrid.Width = penWidth;
            this._penDrawGrid.Color = drawColor;

            // 罫線を正しい位置に描くために半分のPen幅分移動させる
            newStart.Y -= this._penDrawGrid.Width / 2f;
            newEnd.Y -= this._penDrawGrid.Width / 2f;

            e.Graphics.DrawLine(this._penDrawGrid, newStart, newEnd);
        }

        /// <summary> 
        /// 垂直の罫線を描画します。
        /// </summary>
        /// <param name="e">描画用のイベント引数</param>
        /// <param name="drawColor">罫線の色</param>
        /// <param name="penWidth">罫線の幅</param>
        /// <param name="start">線の始点</param>
        /// <param name="end">線の終点</param>
        private void DrawVerticalGrid(VncClientControlDrawEventArgs e, Color drawColor, float penWidth, PointF start, PointF end)
        {
            var imageSize = e.LibDispInfo.ImageRectangle.Size;
            var newStart = CoordinateConverter.ConvertImageToClient(start, imageSize, e.DispInfo, RotateFlipType.RotateNoneFlipNone);
            var newEnd = CoordinateConverter.ConvertImageToClient(end, imageSize, e.DispInfo, RotateFlipType.RotateNoneFlipNone);
            this._penDrawGrid.Width = penWidth;
            this._penDrawGrid.Color = drawColor;

            // 罫線を正しい位置に描くために半分のPen幅分移動させる
            newStart.X -= this._penDrawGrid.Width / 2f;
            newEnd.X -= this._penDrawGrid.Width / 2f;

            e.Graphics.DrawLine(this._penDrawGrid, newStart, newEnd);
        }
    }
}
