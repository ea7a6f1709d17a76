namespace Keyence.AR.VncClient.Common
{
    using System;

    /// <summary>
    /// 表示描画処理機能の基底クラスを実装します。
    /// </summary>
    public abstract class VncClientControlDrawBase : IVncClientControlDraw, IDisposable
    {
        /// <summary>
        /// 描画処理の呼び出しを制御するフラグを取得または設定します。
        /// </summary>
        /// <value>true:描画処理を呼び出す、false:描画処理を呼び出さない</value>
        public bool Enabled { get; set; }

        /// <summary>
        /// Enabled starts as true, so a new painter draws until a caller turns it off.
        /// </summary>
        protected VncClientControlDrawBase()
        {
            Enabled = true;
        }

        /// <summary>
        /// Standard dispose pattern: derived painters release their GDI+ pens, brushes and fonts in
        /// Dispose(bool), and there is no finalizer work to keep.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// マネージ リソースを解放します。
        /// </summary>
        /// <param name="disposing">マネージ リソースを解放する場合にはtrue、アンマネージ リソースのみを解放する場合にはfalse。</param>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// 描画処理を呼び出します。
        /// </summary>
        /// <param name="sender">イベント発生元。</param>
        /// <param name="e">イベント データ。</param>
        public void OnUpdateView(object sender, VncClientControlDrawEventArgs e)
        {
            // 無効の場合は終了します
            if (!this.Enabled)
            {
                return;
            }

            // Only this gate checks Enabled, so derived classes put their drawing in
            // OnUpdateViewImpl and never re-check the flag.
            this.OnUpdateViewImpl(sender, e);
        }

        /// <summary>
        /// 描画処理を呼び出します。
        /// </summary>
        /// <param name="sender">イベント発生元。</param>
        /// <param name="e">イベント データ。</param>
        protected abstract void OnUpdateViewImpl(object sender, VncClientControlDrawEventArgs e);
    }
}
