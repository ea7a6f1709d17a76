/*
 * Outlines each detected code on the control as a closed green quadrilateral, 3 pixels wide. For
 * every code position in the event's snapshot, the four corner points plus the first point again
 * are mapped from image coordinates to client coordinates, then joined with one polyline. The
 * mapping uses the image size, the control's display info and the flip type of the current
 * rotation object. The rotation starts as an EmptyRotateAngle and can be swapped through
 * SetRotateAngle, and the pen lives until Dispose.
 */
namespace Keyence.AR.VncClient.Common.DrawObject
{
    using System.Drawing;

    internal class CodeFrameDraw : VncClientControlDrawBase
    {
        private bool disposed;

        private const int CODE_FRAME_LINE_WIDTH = 3;
        /// <summary>カラーコード フレーム線カラー G </summary>
        private static readonly Color CODE_FRAME_COLOR = Color.FromArgb(0xff, 0x00, 0xff, 0x00);

        /// <summary> ドローコードフレームペン </summary>
        private Pen _drawCodeFramePen = new Pen(CODE_FRAME_COLOR, CODE_FRAME_LINE_WIDTH);
        /// <summary>
        /// Read on every draw, so a rotation set through SetRotateAngle applies from the next
        /// repaint.
        /// </summary>
        private IRotateAngle _rotateAngle;

        /// <summary>
        /// VNCClient描画コントロール フレームのクラスを初期化します。
        /// </summary>
        public CodeFrameDraw()
        {
            this._rotateAngle = new EmptyRotateAngle();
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

            // The pen is released only on an explicit Dispose; the disposed flag makes a second
            // call do nothing.
            if (disposing)
            {
                if (this._drawCodeFramePen != null)
                {
                    this._drawCodeFramePen.Dispose();
                    this._drawCodeFramePen = null;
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
            this.DrawCodeFrame(e);
        }

        /// <summary>
        /// 検知したコードの位置情報をもとにフレームを表示します。
        /// </summary>
        /// <param name="e">描画用のイベント引数</param>
        private void DrawCodeFrame(VncClientControlDrawEventArgs e)
        {
            var codeList = e.VncLibInfo.CodeList;
            // CodeList is null rather than empty when the snapshot holds no codes, so both checks
            // are needed before drawing.
            if (e.Graphics == null || codeList == null || codeList.Count <= 0)
            {
                return;
            }

            var imageSize = e.LibDispInfo.ImageRectangle.Size;
            foreach (var info in codeList)
            {
                // コード左上の位置を始点とし、最後にも同じ座標を設定し長方形になるようにするため
                var codePosition = new PointF[] { info.Point1, info.Point2, info.Point3, info.Point4, info.Point1 };
                for (int i = 0; i < codePosition.Length; i++)
                {
                    // bitmap上の座標を表示位置に合わせて変換
                    codePosition[i] = CoordinateConverter.ConvertImageToClient(
                        codePosition[i], imageSize, e.DispInfo, this._rotateAngle.RotateFlipType);
                }

                // 各頂点を線で結ぶ（矩形を表示するため各頂点をつなぐ線に分割して描画する）
                e.Graphics.DrawLines(this._drawCodeFramePen, codePosition);
            }
        }

        public void SetRotateAngle(IRotateAngle rotateAngle)
        {
            this._rotateAngle = rotateAngle;
        }
    }
}
