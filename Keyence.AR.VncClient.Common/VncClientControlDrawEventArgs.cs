/*
 * Bundles what a drawer needs for one repaint: the Graphics, a snapshot of the client library's
 * state, the library's display info and the control's display info. It adds a ratio computed once
 * from the image size, control size and display scale. VncClientLibInfo reads format, quality,
 * binning, scale, frame rate, pull mode and code positions while holding the library's lock, and
 * releases it in a finally block. If the library is null or the lock fails, every value stays at
 * its default and CodeList stays null. The two display-info classes copy plain values from the
 * library and from the control.
 */
namespace Keyence.AR.VncClient.Common
{
    using System.Collections.Generic;
    using System.Drawing;

    /// <summary>
    /// VncClientControlの描画処理のイベントデータクラスを実装します。
    /// </summary>
    public class VncClientControlDrawEventArgs : System.EventArgs
    {
        /// <summary>
        /// Graphicsプロパティに渡すFieldです。
        /// </summary>
        private readonly Graphics _g;

        /// <summary>
        /// VncLibInfoプロパティに渡すFieldです。
        /// </summary>
        private readonly VncClientLibInfo _libInfo;

        /// <summary>
        /// LibDispInfoプロパティに渡すFieldです。
        /// </summary>
        private readonly VncClientLibDispInfo _libDispInfo;

        /// <summary>
        /// DispInfoプロパティに渡すFieldです。
        /// </summary>
        private readonly VncClientControlDisplayInfo _dispInfo;

        /// <summary>
        /// Computed in the constructor only; calling Update on the LibDispInfo afterwards does not
        /// recompute it.
        /// </summary>
        private readonly float _ratioToControl;

        /// <summary>
        /// Graphicsを取得します。
        /// </summary>
        public Graphics Graphics
        {
            get { return this._g; }
        }

        /// <summary>
        /// VncLibの情報を取得します。
        /// </summary>
        public VncClientLibInfo VncLibInfo
        {
            get { return this._libInfo; }
        }

        /// <summary>
        /// VncLibの表示情報を取得します。
        /// </summary>
        public VncClientLibDispInfo LibDispInfo
        {
            get { return this._libDispInfo; }
        }

        /// <summary>
        /// コントロール表示に対する比率を取得します。
        /// </summary>
        public float RatioToControl
        {
            get { return this._ratioToControl; }
        }

        /// <summary>
        /// VncClientControlの表示情報を取得します。
        /// </summary>
        public VncClientControlDisplayInfo DispInfo
        {
            get { return this._dispInfo; }
        }

        /// <summary>
        /// Vncクライアント描画イベントの
        /// 初期化済みの<see cref="VncClientControlDrawEventArgs"/>クラスのインスタンスを初期化します。
        /// </summary>
        /// <param name="g">[in] 描画に使用するGraphicsを設定します。</param>
        /// <param name="libInfo">[in] VncLibの情報を設定します。</param>
        /// <param name="libDispInfo">[in] VncLibの表示情報を設定します。</param>
        /// <param name="dispInfo">[in] VncClientControlの表示情報を設定します。</param>
        public VncClientControlDrawEventArgs(
                    Graphics g,
                    VncClientLibInfo libInfo,
                    VncClientLibDispInfo libDispInfo,
                    VncClientControlDisplayInfo dispInfo)
        {
            this._g = g;
            this._libInfo = libInfo;
            this._libDispInfo = libDispInfo;
            this._dispInfo = dispInfo;
            // Runs after the fields are set because it reads them through the LibDispInfo and
            // DispInfo properties; both arguments must be non-null here, since their members are
            // read.
            this._ratioToControl = CoordinateConverter.GetRatioToControl(
                                            this.LibDispInfo.ImageRectangle.Size,
                                            this.DispInfo.Size,
                                            this.DispInfo.DispScale);
        }
    }

    /// <summary>
    /// VncLibの表示情報クラスを実装します。
    /// </summary>
    public class VncClientLibDispInfo
    {
        /// <summary>
        /// ImageRectangleを取得します。
        /// </summary>
        public Rectangle ImageRectangle { get; private set; }

        /// <summary>
        /// ビニング倍率を取得します
        /// </summary>
        public float BinningRatio { get; private set; }

        /// <summary>
        /// Vncクライアントライブラリ情報クラスの
        /// 初期化済みの<see cref="VncClientLibDispInfo"/>クラスのインスタンスを初期化します。   
        /// </summary>
        /// <param name="vncLib">[in] <see cref="VncClientLib"/>クラスのインスタンス設定します。</param>
        public VncClientLibDispInfo(VncClientLib vncLib)
        {
            // With a null library, ImageRectangle stays an empty rectangle and BinningRatio stays
            // 0.
            this.Update(vncLib);
        }

        private VncClientLibDispInfo()
        {
            return;
        }

        /// <summary>
        /// VncClientLibの情報を設定します。   
        /// </summary>
        /// <param name="vncLib">[in] <see cref="VncClientLib"/>クラスのインスタンス設定します。</param>
        public void Update(VncClientLib vncLib)
        {
            // A null library leaves the previously stored values in place.
            if (vncLib == null)
            {
                return;
            }

            this.ImageRectangle = vncLib.ImageRectangle;
            // Stored here as a float, while VncClientLibInfo keeps the same call's result as an
            // int.
            this.BinningRatio = vncLib.GetBinningRatio();
        }
    }

    /// <summary>
    /// VncLibの情報クラスを実装します。
    /// </summary>
    public class VncClientLibInfo
    {

        /// <summary>
        /// 現在使用しているPixelFormatを取得します。
        /// </summary>
        public VncImageFormat ImageFormat { get; private set; }

        /// <summary>
        /// JPEG画質を取得します。
        /// </summary>
        public int ImageQuality { get; private set; }

        /// <summary>
        /// ビニング倍率を取得します
        /// </summary>
        public int BinningRatio { get; private set; }

        /// <summary>
        /// 表示倍率を取得します
        /// </summary>
        public VncDisplayScale DisplayScale { get; private set; }

        /// <summary>
        /// 表示に使用するコードリストを取得します。
        /// </summary>
        public List<VncCodePosition> CodeList { get { return this._codeList; } }
        /// <summary>
        /// Null when no snapshot was taken or the library reported no codes; never an empty list,
        /// so readers check for null.
        /// </summary>
        private List<VncCodePosition> _codeList;

        /// <summary>
        /// プルモードが動作中かどうかを取得します。
        /// </summary>
        public bool IsEnablePullMode { get; private set; }

        /// <summary>
        /// 画像の表示フレームレートを取得します。
        /// </summary>
        public double Fps { get; private set; }

        /// <summary>
        /// Vncクライアントライブラリ情報クラスの
        /// 初期化済みの<see cref="VncClientLibInfo"/>クラスのインスタンスを初期化します。
        /// </summary>
        /// <param name="vncLib">[in] VncClientLibのインスタンス設定します。</param>
        /// <param name="vncScale">[in] コントロール表示の倍率を設定します。</param>
        public VncClientLibInfo(VncClientLib vncLib, VncDisplayScale vncScale)
        {
            if (vncLib == null)
            {
                return;
            }

            // Lock reports success as a bool; when it fails nothing is read, so Fps is 0,
            // ImageFormat is its default and CodeList is null, and the frame-rate overlay shows 0.
            if (!vncLib.Lock())
            {
                return;
            }

            // Unlock runs even if reading the library throws, so the lock is never left held by
            // this constructor.
            try
            {
                //ロック状態で情報を取得・更新する
                this.UpdateInfo(vncLib, vncScale);
            }
            finally
            {
                vncLib.Unlock();
            }
        }

        /// <summary>
        /// VncLibの情報を更新します。
        /// </summary>
        /// <param name="vncLib">[in] VncClientLibのインスタンス設定します。</param>
        /// <param name="vncScale">[in] コントロール表示の倍率を設定します。</param>
        private void UpdateInfo(VncClientLib vncLib, VncDisplayScale vncScale)
        {
            // These values are all read while the lock is held, so they come from one locked
            // section.
            this.ImageFormat = vncLib.GetImageFormat();
            this.ImageQuality = vncLib.ImageQuality;
            this.BinningRatio = vncLib.GetBinningRatio();
            // The display scale comes from the caller, not from the library.
            this.DisplayScale = vncScale;
            this.Fps = vncLib.Fps;
            this.IsEnablePullMode = vncLib.IsEnablePullMode;

            this.UpdateCodeList(vncLib);
        }

        /// <summary>
        /// コードリストの情報を更新します。
        /// </summary>
        /// <param name="vncLib">[in] VncClientLibのインスタンス設定します。</param>
        private void UpdateCodeList(VncClientLib vncLib)
        {
            // Cleared first so an empty library result leaves null rather than an older list.
            this._codeList = null;

            var codeList = vncLib.GetCodeList();
            if (codeList.Count == 0)
            {
                return;
            }

            this._codeList = new List<VncCodePosition>();
            foreach (var position in codeList)
            {
                // A new entry is built from the five points of each position, so this snapshot
                // holds its own list and entries rather than the library's.
                this._codeList.Add(new VncCodePosition
                    {
                        Point1 = position.Point1,
                        Point2 = position.Point2,
                        Point3 = position.Point3,
                        Point4 = position.Point4,
                        PointCenter = position.PointCenter
                    });
            }
        }
    }

    /// <summary>
    /// VncClientControlの情報クラスを実装します。
    /// </summary>
    public class VncClientControlDisplayInfo
    {
        /// <summary>
        /// Sizeを取得します。
        /// </summary>
        public Size Size { get; private set; }

        /// <summary>
        /// DispScaleを取得します。
        /// </summary>
        public VncDisplayScale DispScale { get; private set; }

        /// <summary>
        /// ViewPortAreaを取得します。
        /// </summary>
        public RectangleF ViewPortArea { get; private set; }

        /// <summary>
        /// Vncクライアントコントロール情報クラスの
        /// 初期化済みの<see cref="VncClientControlDisplayInfo"/>クラスのインスタンスを初期化します。
        /// </summary>
        /// <param name="ctrl">[in] <see cref="VncClientControlCommon"/>のインスタンスを設定します。</param>
        public VncClientControlDisplayInfo(VncClientControlCommon ctrl)
        {
            // With a null control, Size and ViewPortArea stay empty and DispScale stays
            // DisplayScaleFit, the enum's zero value.
            if (ctrl == null)
            {
                return;
            }

            this.Size = ctrl.Size;
            this.DispScale = ctrl.VncDisplayScale;
            // Copies the control's current viewport area; the object does not track later control
            // changes.
            this.ViewPortArea = ctrl.ViewportArea;
        }
    }
}
