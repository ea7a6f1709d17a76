/*
 * A Windows Forms user control that wraps a VncClientLib image client and a VncClientLibDraw
 * renderer built on it. It exposes the client's settings as designer properties and passes its
 * callbacks on as control events. Most callbacks are moved to the UI thread with BeginInvoke,
 * while image updates only set a flag that the Application.Idle handler turns into a repaint. The
 * viewport rectangle and display scale are shared state guarded by _syncDataLock, recalculated on
 * resize, scale change and image size change, and pushed to the client through the ViewportArea
 * setter. Painting hands that state to the renderer, and the renderer's draw events feed the
 * attached overlay drawers.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Keyence.AR.VncClient.Common.DrawObject;

namespace Keyence.AR.VncClient.Common {
	/// <summary>
	/// Registrations are counted in a static counter across all instances, so WinSock is started by
	/// the first registered control and finished by the last one to unregister.
	/// </summary>
	public class VncClientControlCommon : UserControl {
		#region Constructor
		public VncClientControlCommon() {
			// AutoInvalidate is static, so each new instance sets it back to true for every
			// instance in the process.
			AutoInvalidate = true;

			_hVncClient.Connected += _vncClient_Connected;
			_hVncClient.Disconnected += _vncClient_Disconnected;
			_hVncClient.Updated += _vncClient_Updated;
			_hVncClient.ImageSizeChanged += _vncClient_ImageSizeChanged;
			_hVncClient.AlternateImageUpdated += _vncClient_AlternateImageUpdated;
			_hVncClient.DecodeSucceededImageReceived += _vncClient_DecodeSucceededImageReceived;
			// The client comes from its field initializer, which runs before this body, so its
			// events can be hooked above and the renderer can be built on it here.
			_hVncLibDraw = new VncClientLibDraw(_hVncClient);

			_hVncLibDraw.UpdateView += _hVncLibDraw_UpdateView;
			_hVncLibDraw.UpdateViewInfoLayer += _hVncLibDraw_UpdateViewInfoLayer;
			// Application.Idle is a static event; ReleaseManagedResource removes this handler
			// again, and OnApplicationIdle turns a pending update flag into a single repaint.
			Application.Idle += OnApplicationIdle;

			// The FPS drawer must exist before AttachDrawObject subscribes its handler to
			// UpdateViewInfoLayer.
			_fpsDraw = new FpsDraw(this);

			//内部設定
			BackColor = DEFAULT_BACKGROUND_COLOR;
			_bgClientBrush = new SolidBrush(DEFAULT_BACKGROUND_COLOR);
			_eventPaintCompleted = new AutoResetEvent(false);
			AttachDrawObject();

			// DrawClientAreaImpl hands the client the client rectangle again on every paint, so
			// this early value matters only until the first paint.
			_hVncClient.ClientRectangle = ClientRectangle;

			InitializeComponent();
		}
		#endregion


		#region DesignerProperties
		[Category(CATEGORY_NAME)]
		[Browsable(true)]
		public Size ImageSize {
			get { return _hVncClient.ImageSize; }
			set { _hVncClient.ImageSize = value; }
		}

		[Category(CATEGORY_NAME)]
		[Browsable(true)]
		public virtual Rectangle ImageRectangle {
			get { return _hVncClient.ImageRectangle; }
			set {
				// After the image rectangle changes, the viewport is rebuilt at the unchanged
				// scale, so old viewport coordinates are not carried over unchecked.
				_hVncClient.ImageRectangle = value;
				var viewCenter = new Point(_hVncClient.ImageArea.Width / 2, _hVncClient.ImageArea.Height / 2);
				UpdateViewportArea(viewCenter, _vncDisplayScale, _vncDisplayScale);
			}
		}

		[Category(CATEGORY_NAME)]
		[Browsable(true)]
		public virtual VncImageBinningType BinningType {
			get { return _hVncClient.BinningType; }
			set {
				_hVncClient.BinningType = value;
				// Only this setter updates BinningRatio, by caching what the client reports for
				// the new binning type.
				BinningRatio = _hVncClient.GetBinningRatio();
			}
		}

		public int BinningRatio { get; private set; }

		[Category(CATEGORY_NAME)]
		[Browsable(true)]
		public bool DisplayFps {
			get { return _fpsDraw.Enabled; }
			set { _fpsDraw.Enabled = value; }
		}
		public bool DisplayCodeFrame {
			get { return _codeFrameDraw.Enabled; }
			set { _codeFrameDraw.Enabled = value; }
		}
		[Category(CATEGORY_NAME)]
		[Browsable(true)]
		public bool DrawRectangleOnly {
			get { return _gridFrameDraw.Enabled; }
			set { _gridFrameDraw.Enabled = value; }
		}

		[Category(CATEGORY_NAME)]
		[Browsable(true)]
		public IPAddress IPAddress {
			get { return _hVncClient.IPAddress; }
			set { _hVncClient.IPAddress = value; }
		}

		[Category(CATEGORY_NAME)]
		[Browsable(true)]
		public short PortNumber {
			get { return _hVncClient.PortNumber; }
			set { _hVncClient.PortNumber = value; }
		}

		[Category(CATEGORY_NAME)]
		[Browsable(true)]
		public bool IsConnected {
			get { return _hVncClient.IsConnected; }
		}

		[Category(CATEGORY_NAME)]
		[Browsable(true)]
		public bool IsEnableBuildInOperation {
			get { return _isEnableBuiltInOperation; }
			set {
				_isEnableBuiltInOperation = value;
				// Setting the flag also resets the cursor and repaints the control.
				Cursor = Cursors.Default;
				Invalidate();
			}
		}

		[Category(CATEGORY_NAME)]
		[Browsable(true)]
		public int Timeout {
			get { return _hVncClient.Timeout; }
			set { _hVncClient.Timeout = value; }
		}

		/// <summary>
		/// Shared by all instances; when true, client Updated callbacks schedule a repaint on idle,
		/// and it also keeps DrawClientAreaImpl drawing while the control is disabled.
		/// </summary>
		[Category(CATEGORY_NAME)]
		[Browsable(true)]
		public static bool AutoInvalidate { get; set; }

		[Category(CATEGORY_NAME)]
		[Browsable(true)]
		public static bool HideImageNonStop { get; set; }

		/// <summary>
		/// OnPaint sets this after each paint, and Stop and WaitForStopCompletion also set it;
		/// Repaint resets it first, so a caller can wait for the next finished paint. Being an
		/// AutoResetEvent, it releases one waiter and then resets itself.
		/// </summary>
		[Category(CATEGORY_NAME)]
		[Browsable(true)]
		public WaitHandle PaintCompleted {
			get { return _eventPaintCompleted; }
		}

		[Category(CATEGORY_NAME)]
		[Browsable(true)]
		public VncImageFormat ImageFormat {
			get { return _hVncClient.ImageFormat; }
			set { _hVncClient.ImageFormat = value; }
		}

		[Category(CATEGORY_NAME)]
		[Browsable(true)]
		public int ImageQuality {
			get { return _hVncClient.ImageQuality; }
			set { _hVncClient.ImageQuality = value; }
		}

		[Category(CATEGORY_NAME)]
		[Browsable(true)]
		public bool IsEnablePullMode {
			get { return _hVncClient.IsEnablePullMode; }
			set { _hVncClient.IsEnablePullMode = value; }
		}
		[Category(CATEGORY_NAME)]
		[Browsable(true)]
		public int PullTimeSpan {
			get { return _hVncClient.PullTimeSpan; }
			set { _hVncClient.PullTimeSpan = value; }
		}
		public int UsbPid {
			get { return _hVncClient.UsbPid; }
			set { _hVncClient.UsbPid = value; }
		}

		[Category(CATEGORY_NAME)]
		[Browsable(true)]
		public VncDisplayDecodeResult DisplayDecodeResult {
			get { return _hVncClient.DisplayDecodeResult; }
			set { _hVncClient.DisplayDecodeResult = value; }
		}

		[Category(CATEGORY_NAME)]
		[Browsable(true)]
		public VncDisplayBankNumber DisplayBankNumber {
			get { return _hVncClient.DisplayBankNumber; }
			set { _hVncClient.DisplayBankNumber = value; }
		}

		[Category(CATEGORY_NAME)]
		[Browsable(true)]
		public VncDisplayBankNumber DisplayBurstNumber {
			get { return _hVncClient.DisplayBurstNumber; }
			set { _hVncClient.DisplayBurstNumber = value; }

		}

		[Category(CATEGORY_NAME)]
		[Browsable(true)]
		public bool IsEnabledGetAlternateImage {
			get { return _hVncClient.IsEnabledGetAlternateImage; }
			set { _hVncClient.IsEnabledGetAlternateImage = value; }

		}

		[Category(CATEGORY_NAME)]
		[Browsable(true)]
		public RectangleF ViewportArea {
			get { return _viewportArea; }
			// The stored rectangle is in image coordinates. The client gets the rounded viewport,
			// a trimming rectangle and the display ratios for the current scale and for fit.
			// Callers in this class assign it while holding _syncDataLock.
			private set {
				_viewportArea = value;
				var normalized = CoordinateConverter.CalcTrimingArea(ImageRectangle, _viewportArea);
				var ratioView = CoordinateConverter.GetRatioToControl(_hVncClient.ImageSize, Size, VncDisplayScale);
				var ratioFit = CoordinateConverter.GetRatioToControl(_hVncClient.ImageSize, Size, VncDisplayScale.DisplayScaleFit);
				// The trimmed area is sent when JPEG trimming is on or the client chooses bitmap
				// format for these ratios; otherwise the full image rectangle is sent.
				var trimingRect = EnabledJpegTrimming || _hVncClient.UseBitmapFormat(ratioView, ratioFit < ratioView, normalized) ? normalized : ImageRectangle;
				_hVncClient.UpdateViewParam(Rectangle.Round(_viewportArea), trimingRect, ratioView, ratioFit);
			}
		}

		/// <summary>
		/// Defaults to true, so the trimmed area is sent unless a derived class turns it off.
		/// </summary>
		protected bool EnabledJpegTrimming { get; set; } = true;


		[Category(CATEGORY_NAME)]
		[Browsable(true)]
		public bool IsAutoUpdateImageArea {
			get { return _hVncClient.IsAutoUpdateImageArea; }
			set { _hVncClient.IsAutoUpdateImageArea = value; }
		}

		public VncDisplayScale VncDisplayScale {
			get { return _vncDisplayScale; }
		}

		/// <summary>
		/// InitializeProtocol refuses to run until both dimensions are positive.
		/// </summary>
		public Size MaxImageAreaSize { get; set; }

		#endregion


		#region Events
		[Category(CATEGORY_NAME)]
		public event EventHandler ServerCommErrorDetected;

		[Category(CATEGORY_NAME)]
		public event EventHandler ServerConnected;

		[Category(CATEGORY_NAME)]
		public event EventHandler<VncAlternateImageEventArgs> AlternateImageUpdated;

		[Category(CATEGORY_NAME)]
		public event EventHandler<VncImageAreaEventArgs> ImageRectangleUpdated;

		[Category(CATEGORY_NAME)]
		public event EventHandler DecodeSucceededImageReceived;

		public event EventHandler<VncClientControlDrawEventArgs> UpdateView;

		public event EventHandler<VncClientControlDrawEventArgs> UpdateViewInfoLayer;
		#endregion


		//ライブラリ側のイベントをキャッチし、コントロールのイベントとして発行する。
		private void _hVncLibDraw_UpdateViewInfoLayer(object sender, VncClientLibDrawEventArgs e) {
			_hVncLibDraw_UpdateImpl(e, true);
		}

		private void _hVncLibDraw_UpdateView(object sender, VncClientLibDrawEventArgs e) {
			_hVncLibDraw_UpdateImpl(e, false);
		}

		/// <summary>
		/// Both renderer draw events end up here. Nothing is raised after dispose or before the
		/// window handle exists. The arguments carry the snapshots most recently captured by
		/// DrawClientAreaImpl, which stay null until the first paint.
		/// </summary>
		private void _hVncLibDraw_UpdateImpl(VncClientLibDrawEventArgs e, bool drawInfoLayer) {
			if (_isDisposed || !IsHandleCreated) {
				return;
			}

			VncClientControlDrawEventArgs eventData = new VncClientControlDrawEventArgs(
				e.Graphics, _drawLibInfo, _drawLibDispInfo, _drawDispInfo);
			if (drawInfoLayer) {
				UpdateViewInfoLayer?.Invoke(this, eventData);
			} else {
				UpdateView?.Invoke(this, eventData);
			}
		}
		/// <summary>
		/// Handlers run in subscription order, so the code frame is drawn before the grid frame.
		/// The FPS drawer is on the separate info layer.
		/// </summary>
		private void AttachDrawObject() {
			UpdateView += _codeFrameDraw.OnUpdateView;
			UpdateView += _gridFrameDraw.OnUpdateView;
			UpdateViewInfoLayer += _fpsDraw.OnUpdateView;
		}

		#region DeviceMethods

		//ヘッドを登録する
		public bool RegisterHead() {
			try {
				Monitor.Enter(_syncDataLock);

				// A repeated call on a registered instance returns true without touching the
				// shared counter, which keeps the counter at one count per instance.
				if (_isRegistered) {
					return true;
				}

				// _srvConnections is static, so it counts registrations across all instances,
				// under a lock shared by all instances.
				lock (_srvConnectionsLock) {
					if (_srvConnections == 0) {
						// If WinSock cannot be started, the method returns false with the instance
						// unregistered and the counter unchanged; the finally block still releases
						// the lock.
						if (!VncClientLib.InitWinSock()) {
							return false;
						}
					}

					_srvConnections++;
				}

				_isRegistered = true;
			} finally {
				Monitor.Exit(_syncDataLock);
			}

			// The head is registered outside the lock. When this fails, the registration is
			// undone, so a later call tries again.
			if (!_hVncClient.RegisterHead()) {
				UnregisterHead();
				return false;
			}

			return true;
		}

		//ヘッドを解除する
		public void UnregisterHead() {
			try {
				Monitor.Enter(_syncDataLock);

				// This is a no-op when not registered, so a call from a failed RegisterHead
				// followed by one from Dispose does not decrement the counter twice.
				if (!_isRegistered) {
					return;
				}

				if (_hVncClient != null) {
					_hVncClient.UnregisterHead();
				}

				lock (_srvConnectionsLock) {
					// The counter never goes below zero, and the instance that brings it to zero
					// finishes WinSock.
					if (0 < _srvConnections) {
						_srvConnections--;
						if (_srvConnections == 0) {
							VncClientLib.FinishWinSock();
						}
					}
				}

				_isRegistered = false;
			} finally {
				Monitor.Exit(_syncDataLock);
			}
		}

		//リーダ方式を設定する
		public void SetReaderType(ReaderTypes readerTypes) {
			if (_hVncLibDraw != null) {
				_hVncLibDraw.ReaderType = readerTypes;
			}
		}

		//描画可能フラグを設定する
		public void SetVisibleDraw(bool visibleDraw) {
			if (_hVncLibDraw != null) {
				_hVncLibDraw.VisibleDraw = visibleDraw;
			}
		}

		/// <summary>
		/// The angle is kept for swapping width and height when drawing, and it is also handed to
		/// the code frame drawer.
		/// </summary>
		public void SetRotateAngle(IRotateAngle rotateAngle) {
			_rotateAngle = rotateAngle;
			_codeFrameDraw.SetRotateAngle(rotateAngle);
		}

		//開始要求を設定する
		public bool Start() {
			// The FPS counter restarts before the client starts. The method returns false once the
			// client has been released by dispose, or when the client's Start fails.
			if (_fpsDraw != null) {
				_fpsDraw.StartCounter();
			}

			return _hVncClient != null && _hVncClient.Start();
		}

		//停止要求を設定する
		public void Stop() {
			if (_hVncClient != null) {
				_hVncClient.Stop();
			}

			if (_fpsDraw != null) {
				// Stopping also restarts the FPS counter, so the next measurement begins from
				// zero.
				_fpsDraw.StartCounter();
			}

			if (_eventPaintCompleted != null) {
				// This releases a thread waiting on PaintCompleted even if no further paint
				// happens.
				_eventPaintCompleted.Set();
			}

			CallInvalidate();
		}

		//非同期で停止要求を設定する
		public void StopAsync() {
			_hVncClient.StopAsync();
		}

		//停止要求を設定される可能性を排除して、停止要求を設定する
		public void WaitForStopCompletion() {
			_hVncClient.Stop();
			_eventPaintCompleted.Set();
			CallInvalidate();
		}

		public void Repaint() {
			// Before the handle exists or after dispose (when the event is null) nothing happens.
			// The event is reset before invalidating so that a waiter blocks until OnPaint sets it
			// again.
			if (IsHandleCreated && _eventPaintCompleted != null) {
				_eventPaintCompleted.Reset();
				Invalidate();
			}
		}

		public AlternateImage GetAlternateImage() {
			return _hVncClient.SaveStream();
		}

		public void SetAlternateImage(AlternateImage image) {
			_hVncClient.LoadStream(image);
			Invalidate();
		}

		public void ResetViewport() {
			// The fit scale sets the viewport to the whole image at the origin, so the centre
			// point passed here has no effect on the result.
			UpdateDisplayScale(new Point(Width / 2, Height / 2), _vncDisplayScale, VncDisplayScale.DisplayScaleFit);
			CallInvalidate();
		}

		public void SetScale(VncDisplayScale scale, Point center) {
			UpdateDisplayScale(center, _vncDisplayScale, scale);
			CallInvalidate();
		}

		public void ImageClear() {
			_hVncClient.ImageClear();
			Invalidate();
		}

		//画像のないモードで起動するための画像生成
		public void MakeBlankImage(Rectangle rect, VncImageBinningType binningType) {
			_hVncClient.MakeBlankImage(rect, binningType);
			var viewCenter = new Point(Width / 2, Height / 2);
			// The blank image defines a new image area, so the viewport is recalculated for it at
			// the current scale.
			UpdateViewportArea(viewCenter, _vncDisplayScale, _vncDisplayScale);
			CallInvalidate();
		}

		public bool InitializeProtocol(VncProtocolType type) {
			// A zero or negative limit returns false without calling the client, so the uint casts
			// below only ever receive positive values.
			if (MaxImageAreaSize.Width <= 0 || MaxImageAreaSize.Height <= 0) {
				return false;
			}

			_hVncClient.InitializeProtocol(type, (uint)MaxImageAreaSize.Width, (uint)MaxImageAreaSize.Height);
			return true;
		}

		public void TrimingControl(bool isEnable) {
			_hVncClient.TrimingControl(isEnable);
		}

		public bool UnInitializeProtocol() {
			_hVncClient.UnInitializeProtocol();
			return true;
		}

		#endregion


		#region CallBack Method

		private delegate void NotifyEventHandler(EventHandler handler);

		/// <summary>
		/// Runs on the UI thread through BeginInvoke. A null handler is skipped, argument
		/// exceptions thrown by handlers are swallowed, and the control is repainted either way.
		/// </summary>
		private void NotifyEvent(EventHandler handler) {
			try {
				if (handler != null) {
					handler(this, EventArgs.Empty);
				}
			} catch (ArgumentNullException) {
			} catch (ArgumentException) {
			}

			CallInvalidate();
		}

		private void NotifyCommErrorDetected() {
			if (_isDisposed || !IsHandleCreated) {
				return;
			}

			try {
				// The event's delegate is captured at the moment of this call, so handlers added
				// before the queued call runs are not invoked for this notification.
				BeginInvoke(new NotifyEventHandler(NotifyEvent), ServerCommErrorDetected);
			} catch (ArgumentNullException) {
			} catch (ArgumentException) {
			}
		}

		//通信サーバへの接続をコールバックするメソッド
		private void NotifyServerConnected() {
			if (_isDisposed || !IsHandleCreated) {
				return;
			}

			try {
				BeginInvoke(new NotifyEventHandler(NotifyEvent), ServerConnected);
			} catch (ArgumentNullException) {
			} catch (ArgumentException) {
			}
		}


		private void NotifyAlternateUpdated(VncAlternateImageEventArgs e) {
			// The control may be disposed between queuing this call and running it, so the check
			// is repeated on the UI thread.
			if (_isDisposed || !IsHandleCreated) {
				return;
			}

			if (AlternateImageUpdated != null) {
				AlternateImageUpdated(this, e);
			}
		}

		private void BeginNotifyImageRectangleUpdated(VncImageAreaEventArgs e) {
			if (_isDisposed || !IsHandleCreated) {
				return;
			}

			try {
				BeginInvoke(new Action<VncImageAreaEventArgs>(NotifyImageRectangleUpdated), e);
			} catch (ArgumentNullException) {
			} catch (ArgumentException) {
			}
		}

		private void BeginNotifyDecodeSucceededImageReceived(EventArgs e) {
			if (_isDisposed || !IsHandleCreated) {
				return;
			}

			try {
				BeginInvoke(new Action<EventArgs>(NotifyDecodeSucceededImageReceived), e);
			} catch (ArgumentNullException) {
			} catch (ArgumentException) {
			}
		}


		//画像サイズ変更をコールバックするメソッド
		private void NotifyImageRectangleUpdated(VncImageAreaEventArgs e) {
			// Repeated here because dispose can happen between BeginInvoke and this call running
			// on the UI thread.
			if (_isDisposed || !IsHandleCreated) {
				return;
			}
			OnImageRectangleUpdated(e);
		}

		private void NotifyDecodeSucceededImageReceived(EventArgs e) {
			if (_isDisposed || !IsHandleCreated) {
				return;
			}
			OnDecodeSucceededImageReceived(e);
		}

		/// <summary>
		/// Derived controls can override this to react before, or instead of, the public event.
		/// </summary>
		protected virtual void OnImageRectangleUpdated(VncImageAreaEventArgs e) {
			if (ImageRectangleUpdated != null) {
				ImageRectangleUpdated(this, e);
			}
		}

		protected virtual void OnDecodeSucceededImageReceived(EventArgs e) {
			if (DecodeSucceededImageReceived != null) {
				DecodeSucceededImageReceived(this, e);
			}
		}
		#endregion

		#region Screen Method

		//クライアント座標から画像座標を調べるメソッド
		public PointF ConvertClientToImage(Point pointer) {
			// Monitor is reentrant, so callers already holding _syncDataLock can call this. An
			// out-of-range conversion returns PointF.Empty, which looks the same as the image
			// origin.
			try {
				Monitor.Enter(_syncDataLock);
				var displayInfo = new VncClientControlDisplayInfo(this);
				return CoordinateConverter.ConvertClientToImage(pointer, _hVncClient.ImageSize, displayInfo);
			} catch (ArgumentOutOfRangeException) {
			} finally {
				Monitor.Exit(_syncDataLock);
			}

			return PointF.Empty;
		}

		public float GetRatioToControl(VncDisplayScale scale) {
			// Any exception yields 0, which callers treat as meaning that no valid ratio exists.
			try {
				return CoordinateConverter.GetRatioToControl(_hVncClient.ImageSize, Size, scale);
			} catch {
				return 0f;
			}
		}

		/// <summary>
		/// The rectangle is fitted against the size of the client's image rectangle by
		/// CoordinateConverter; on an out-of-range error the input is returned unchanged.
		/// </summary>
		private RectangleF NormalizeRectangle(RectangleF rect) {
			RectangleF result = rect;
			try {
				Size enableImageSize = _hVncClient.ImageRectangle.Size;
				result = CoordinateConverter.NormalizeRectangle(result, enableImageSize);
			} catch (ArgumentOutOfRangeException) { }

			return result;

		}

		public void MoveViewportAreaClientCoord(Point moveDisplayOffset) {
			try {
				// MoveViewportAreaImageCoord takes the same lock again, which Monitor allows on
				// the same thread.
				Monitor.Enter(_syncDataLock);
				float controlRatio = GetRatioToControl(VncDisplayScale);
				// Display pixels are turned into image pixels by dividing by the ratio. For
				// example, a 10 px drag at ratio 0.5 moves the view 20 image px. A ratio of 0
				// (no image, or a failed calculation) leaves the viewport unchanged.
				if (controlRatio <= 0) {
					return;
				}

				PointF moveImageOffset = new PointF(moveDisplayOffset.X / controlRatio, moveDisplayOffset.Y / controlRatio);
				MoveViewportAreaImageCoord(moveImageOffset);
			} catch (ArgumentOutOfRangeException) {
			} finally {
				Monitor.Exit(_syncDataLock);
			}
		}

		public void MoveViewportAreaImageCoord(PointF moveCameraCoordOffset) {
			Monitor.Enter(_syncDataLock);
			// Offset changes the field in place; assigning through the setter then normalizes the
			// result and sends the new view parameters to the client.
			_viewportArea.Offset(moveCameraCoordOffset);
			ViewportArea = NormalizeRectangle(_viewportArea);
			Monitor.Exit(_syncDataLock);
		}

		//スケールを変更するメソッド
		public void UpdateViewportArea(Point point, VncDisplayScale oldScale, VncDisplayScale newScale) {
			var viewPort = NormalizeRectangle(ViewportArea);
			float oldViewRatio;
			float newViewRatio;
			try {
				oldViewRatio = GetRatioToControl(oldScale);
				newViewRatio = GetRatioToControl(newScale);
				// Both ratios must be positive, or the viewport is left as it was.
				if (oldViewRatio <= 0 || newViewRatio <= 0) {
					return;
				}
			} catch (ArgumentOutOfRangeException) {
				return;
			}

			Size enableImageSize = _hVncClient.ImageRectangle.Size;

			//ビューポートの大きさを計算する
			if (newScale == VncDisplayScale.DisplayScaleFit) {
				// At fit scale the viewport covers the whole usable image.
				viewPort.Width = enableImageSize.Width;
				viewPort.Height = enableImageSize.Height;
			} else {
				// The visible image size is the control size divided by the ratio, capped at the
				// image size. For example, a 400x300 control at ratio 2 shows 200x150 image
				// pixels, and with a 160-pixel-wide image the width becomes 160.
				viewPort.Width = Width / newViewRatio;
				viewPort.Height = Height / newViewRatio;
				viewPort.Width = enableImageSize.Width < viewPort.Width ? enableImageSize.Width : viewPort.Width;
				viewPort.Height = enableImageSize.Height < viewPort.Height ? enableImageSize.Height : viewPort.Height;
			}

			if (newScale == VncDisplayScale.DisplayScaleFit) {
				viewPort.X = 0;
				viewPort.Y = 0;
			} else {
				VncClientControlDisplayInfo displayInfo = new VncClientControlDisplayInfo(this);
				RectangleF oldDrawArea = CoordinateConverter.CalcDrawArea(_hVncClient.ImageSize, displayInfo.Size, oldScale);
				RectangleF newDrawArea = CoordinateConverter.CalcDrawArea(_hVncClient.ImageSize, displayInfo.Size, newScale);
				// The point is the zoom anchor, so the image pixel under it stays there. For
				// example, with viewport X 100, draw offset 0 and point X 200, going from ratio 1
				// to 2 gives X += 200 - 100, so X becomes 200, and pixel 300 stays under the
				// point.
				PointF oldpoint = new PointF(point.X - oldDrawArea.X, point.Y - oldDrawArea.Y);
				PointF newpoint = new PointF(point.X - newDrawArea.X, point.Y - newDrawArea.Y);
				viewPort.X += oldpoint.X / oldViewRatio - newpoint.X / newViewRatio;
				viewPort.Y += oldpoint.Y / oldViewRatio - newpoint.Y / newViewRatio;

				//ビューポートを画像内に収める処理
				if (enableImageSize.Width < viewPort.X + viewPort.Width) {
					viewPort.X = enableImageSize.Width - viewPort.Width;
				}

				if (enableImageSize.Height < viewPort.Y + viewPort.Height) {
					viewPort.Y = enableImageSize.Height - viewPort.Height;
				}
			}

			// The calculation above runs without the lock; only the final assignment, which
			// updates the client, is done under it.
			Monitor.Enter(_syncDataLock);
			ViewportArea = NormalizeRectangle(viewPort);
			Monitor.Exit(_syncDataLock);
		}

		//表示スケールを変更する
		public void UpdateDisplayScale(Point center, VncDisplayScale oldScale, VncDisplayScale newScale) {
			Monitor.Enter(_syncDataLock);
			// The new scale is stored before the viewport update because the ViewportArea setter
			// reads VncDisplayScale to compute the ratio it sends.
			_vncDisplayScale = newScale;
			Monitor.Exit(_syncDataLock);
			UpdateViewportArea(center, oldScale, newScale);
		}
		#endregion

		#region Paint Method

		private void DrawClientArea() {
			Monitor.Enter(_syncDataLock);  //ビューポートの設定値を変更するのでMutex取得

			try {
				DrawClientAreaImpl();
			} finally {
				Monitor.Exit(_syncDataLock);
			}
		}

		private void DrawClientAreaImpl() {

			// Drawing is skipped only when HideImageNonStop and AutoInvalidate are both false and
			// the control is disabled.
			if (!HideImageNonStop && !AutoInvalidate && !Enabled) {
				return;
			}

			VncClientControlDisplayInfo displayInfo = new VncClientControlDisplayInfo(this);
			VncClientLibDispInfo libdispInfo = new VncClientLibDispInfo(_hVncClient);

			_hVncClient.ClientRectangle = ClientRectangle;
			_hVncLibDraw.ClientRectangle = ClientRectangle;
			// The source area comes from the image rectangle, the binning ratio and the viewport;
			// the destination comes from the image size, the control size and the display scale.
			_hVncLibDraw.SetDrawImageRectangle(
				CoordinateConverter.CalcSrcArea(libdispInfo.ImageRectangle, libdispInfo.BinningRatio, displayInfo.ViewPortArea),
				CoordinateConverter.CalcDrawArea(libdispInfo.ImageRectangle.Size, displayInfo.Size, displayInfo.DispScale));
			// A second destination is computed from the rotated image size, so a rotated image is
			// fitted with width and height swapped.
			_hVncLibDraw.SetRotatedDrawImageRecatngl(
				CoordinateConverter.CalcDrawArea(GetRotatedImageSize(libdispInfo.ImageRectangle), displayInfo.Size, displayInfo.DispScale),
				_rotateAngle.RotateFlipType);
			// These snapshots become the arguments of the draw events that the renderer raises.
			_drawDispInfo = new VncClientControlDisplayInfo(this);
			_drawLibDispInfo = new VncClientLibDispInfo(_hVncClient);
			_drawLibInfo = new VncClientLibInfo(_hVncClient, _vncDisplayScale);
			_hVncLibDraw.Enable = (HideImageNonStop || AutoInvalidate || Enabled);

			_hVncLibDraw.Draw(Handle);
		}

		Size GetRotatedImageSize(Rectangle rectangle) {
			var flip = _rotateAngle.RotateFlipType;
			// Only these two rotations swap the sides; a 640x480 image becomes 480x640. Every
			// other RotateFlipType keeps the original size.
			if (flip == RotateFlipType.Rotate90FlipNone || flip == RotateFlipType.Rotate270FlipNone) {
				return new Size(rectangle.Size.Height, rectangle.Size.Width);
			}
			return rectangle.Size;
		}
		public void CallInvalidate() {
			// Unlike a plain Invalidate, this also does nothing while the control is hidden.
			if (_isDisposed || !IsHandleCreated || !Visible) {
				return;
			}
			Invalidate();
		}
		#endregion

		#region Test Functions

		/// <summary>
		/// With Conditional, calls and their argument evaluation are left out of builds that do not
		/// define DEBUG.
		/// </summary>
		[Conditional("DEBUG")]
		public static void PrintRectangle(string message, RectangleF rect) {
			Debug.WriteLine(string.Format("{0} : {1}", message, rect));
		}

		[Conditional("DEBUG")]
		public static void PrintPoint(string message, PointF point) {
			Debug.WriteLine(string.Format("{0} : {1}", message, point));
		}

		#endregion

		#region Protected Methods

		protected override void Dispose(bool disposing) {
			// Repeated Dispose calls return here; the flag is set only after the base class has
			// been disposed.
			if (_isDisposed) {
				return;
			}

			if (disposing) {
				ReleaseManagedResource();
			}

			// This runs on both the Dispose path and the finalizer path, unlike the managed
			// release above.
			ReleaseUnmanagedResource();

			if (disposing && (components != null)) {
				components.Dispose();
			}

			base.Dispose(disposing);
			_isDisposed = true;
		}

		private void ReleaseManagedResource() {
			// The handler is removed first because the static Idle event would otherwise keep a
			// reference to this control and keep calling it.
			Application.Idle -= OnApplicationIdle;

			if (_bgClientBrush != null) {
				_bgClientBrush.Dispose();
				_bgClientBrush = null;
			}

			if (_eventPaintCompleted != null) {
				_eventPaintCompleted.Close();
				_eventPaintCompleted = null;
			}
			if (_codeFrameDraw != null) {

				UpdateView -= _codeFrameDraw.OnUpdateView;
				_codeFrameDraw.Dispose();
				_codeFrameDraw = null;
			}

			if (_gridFrameDraw != null) {
				UpdateView -= _gridFrameDraw.OnUpdateView;
				_gridFrameDraw.Dispose();
				_gridFrameDraw = null;
			}

			if (_fpsDraw != null) {
				UpdateViewInfoLayer -= _fpsDraw.OnUpdateView;
				_fpsDraw.Dispose();
				_fpsDraw = null;
			}
		}

		private void ReleaseUnmanagedResource() {
			// All client and renderer handlers are detached before Stop and UnregisterHead, so no
			// client callback reaches the control during shutdown.
			if (_hVncLibDraw != null) {
				_hVncLibDraw.UpdateView -= _hVncLibDraw_UpdateView;
				_hVncLibDraw.UpdateViewInfoLayer -= _hVncLibDraw_UpdateViewInfoLayer;
				_hVncLibDraw.Dispose();
				_hVncLibDraw = null;
			}

			if (_hVncClient != null) {
				_hVncClient.Connected -= _vncClient_Connected;
				_hVncClient.Disconnected -= _vncClient_Disconnected;
				_hVncClient.Updated -= _vncClient_Updated;
				_hVncClient.ImageSizeChanged -= _vncClient_ImageSizeChanged;
				_hVncClient.AlternateImageUpdated -= _vncClient_AlternateImageUpdated;
				_hVncClient.DecodeSucceededImageReceived -= _vncClient_DecodeSucceededImageReceived;
			}

			// Stop and UnregisterHead still use the client, so it is disposed and set to null only
			// after them.
			Stop();
			UnregisterHead();

			if (_hVncClient != null) {
				_hVncClient.Dispose();
				_hVncClient = null;
			}
		}

		void _vncClient_Connected(object sender, EventArgs e) {
			NotifyServerConnected();
		}

		void _vncClient_Disconnected(object sender, EventArgs e) {
			NotifyCommErrorDetected();
		}

		void _vncClient_Updated(object sender, EventArgs e) {
			// Only a flag is set here; OnApplicationIdle merges any number of updates into one
			// invalidate. While AutoInvalidate is false, updates trigger no repaint.
			if (AutoInvalidate) {
				_pendingAutoInvalidate = true;
			}
		}

		void _vncClient_AlternateImageUpdated(object sender, VncAlternateImageEventArgs e) {
			if (_isDisposed || !IsHandleCreated) {
				return;
			}

			// The arguments are passed unchanged to NotifyAlternateUpdated on the UI thread.
			BeginInvoke(new Action<VncAlternateImageEventArgs>(NotifyAlternateUpdated), e);
		}

		void _vncClient_ImageSizeChanged(object sender, VncImageAreaEventArgs e) {
			// The viewport is recalculated on the thread that raised the callback, before the
			// notification is queued to the UI thread.
			if (IsAutoUpdateImageArea) {
				var viewCenter = new Point(_hVncClient.ImageArea.Width / 2, _hVncClient.ImageArea.Height / 2);
				UpdateViewportArea(viewCenter, _vncDisplayScale, _vncDisplayScale);
			}

			BeginNotifyImageRectangleUpdated(e);
		}

		void _vncClient_DecodeSucceededImageReceived(object sender, EventArgs e) {
			BeginNotifyDecodeSucceededImageReceived(e);
		}

		protected override void OnLoad(EventArgs e) {
			base.OnLoad(e);

			try {
				// With Opaque, AllPaintingInWmPaint and UserPaint set, no background is erased and
				// the whole area is drawn in OnPaint. The renderer draws through the window handle
				// rather than through a buffered Graphics.
				DoubleBuffered = false;
				SetStyle(ControlStyles.Opaque, true);
				SetStyle(ControlStyles.AllPaintingInWmPaint, true);
				SetStyle(ControlStyles.UserPaint, true);
				var viewCenter = new Point(Width / 2, Height / 2);
				UpdateViewportArea(viewCenter, _vncDisplayScale, _vncDisplayScale);
			} catch (ArgumentOutOfRangeException) {
			}
		}

		protected override void WndProc(ref Message m) {
			// WM_CANCELMODE is sent when Windows cancels mouse capture. A left-button mouse-up is
			// raised at the current cursor position so that any drag handled in OnMouseUp comes to
			// an end.
			const int WM_CANCELMODE = 0x001F;

			base.WndProc(ref m);

			if (m.Msg == WM_CANCELMODE) {
				Point pos = PointToClient(Control.MousePosition);
				OnMouseUp(new MouseEventArgs(MouseButtons.Left, 0, pos.X, pos.Y, 0));
			}
		}

		protected override void OnPaint(PaintEventArgs e) {
			base.OnPaint(e);
			// The paint-completed event is set only after drawing returns, so a waiter is released
			// once the frame has been drawn.
			DrawClientArea();
			_eventPaintCompleted.Set();
		}

		protected override void OnResize(EventArgs e) {
			base.OnResize(e);
			var viewCenter = new Point(Width / 2, Height / 2);
			// After a resize the viewport is rebuilt at the current scale around the control's
			// centre.
			UpdateViewportArea(viewCenter, _vncDisplayScale, _vncDisplayScale);
			CallInvalidate();
		}

		protected override void OnBackColorChanged(EventArgs e) {
			base.OnBackColorChanged(e);
			// The renderer is created before the constructor sets BackColor, so every change,
			// including the first, reaches it.
			_hVncLibDraw.BackColor = BackColor;
		}

		private void OnApplicationIdle(object sender, EventArgs e) {
			// The flag is cleared before invalidating, so an update that arrives during the
			// repaint schedules one more repaint.
			if (!_pendingAutoInvalidate) {
				return;
			}

			_pendingAutoInvalidate = false;
			CallInvalidate();
		}
		#endregion

		#region Component Designer generated code

		private void InitializeComponent() {
			SuspendLayout();
			AutoScaleDimensions = new SizeF(6F, 12F);
			AutoScaleMode = AutoScaleMode.Font;
			Name = "VncClientControlCommon";
			Size = new Size(146, 150);
			ResumeLayout(false);
		}

		#endregion

		#region Private Constants

		private static readonly Color DEFAULT_BACKGROUND_COLOR = Color.Blue;

		#endregion

		#region Private Fields

		private const string CATEGORY_NAME = "VNC Control";

		private IContainer components;

		/// <summary>
		/// Guards the viewport, the display scale and the registration flag between the UI thread
		/// and library callbacks.
		/// </summary>
		private readonly object _syncDataLock = new object();

		private bool _isDisposed;

		private bool _isRegistered;

		private VncDisplayScale _vncDisplayScale;

		/// <summary>
		/// Stays empty until the first UpdateViewportArea call sets it.
		/// </summary>
		private RectangleF _viewportArea = RectangleF.Empty;

		private VncClientLib _hVncClient = new VncClientLib();

		private VncClientLibDraw _hVncLibDraw;

		private SolidBrush _bgClientBrush;

		private AutoResetEvent _eventPaintCompleted;

		private bool _pendingAutoInvalidate;

		/// <summary>
		/// Static, so it counts registered heads across all instances; it is only changed under
		/// _srvConnectionsLock.
		/// </summary>
		private static int _srvConnections;

		private static readonly object _srvConnectionsLock = new object();

		/// <summary>
		/// Snapshots captured in DrawClientAreaImpl for the arguments of the draw events.
		/// </summary>
		private VncClientControlDisplayInfo _drawDispInfo;
		private VncClientLibDispInfo _drawLibDispInfo;
		private VncClientLibInfo _drawLibInfo;
		private bool _isEnableBuiltInOperation = true;

		private CodeFrameDraw _codeFrameDraw = new CodeFrameDraw();

		private GridFrameDraw _gridFrameDraw = new GridFrameDraw();

		private FpsDraw _fpsDraw;

		/// <summary>
		/// Starts as an EmptyRotateAngle, so RotateFlipType can be read before SetRotateAngle is
		/// ever called.
		/// </summary>
		protected IRotateAngle _rotateAngle = new EmptyRotateAngle();
		#endregion
	}
}
