namespace Keyence.AR.VncClient.Common
{
    /// <summary>
    /// 描画処理用のインターフェイスを実装します。
    /// </summary>
    public interface IVncClientControlDraw
    {
        #region 実装メソッド

        /// <summary>
        /// 描画処理を呼び出します。
        /// </summary>
        /// <param name="sender">イベント発生元。</param>
        /// <param name="e">イベント データ。</param>
        void OnUpdateView(object sender, VncClientControlDrawEventArgs e);

        #endregion
    }

    /// <summary>
    /// VNCClient描画コントロール
    /// 倍率を定義します。
    /// </summary>
    public enum VncDisplayScale
    {
        /// <summary>コントロールに合わせて表示</summary>
        DisplayScaleFit,
        /// <summary>1/8倍率</summary>
        DisplayScale0125,
        /// <summary>1/4倍率</summary>
        DisplayScale025,
        /// <summary>1/2倍率</summary>
        DisplayScale05,
        /// <summary>等倍</summary>
        DisplayScale1,
        /// <summary>2倍</summary>
        DisplayScale2,
        /// <summary>4倍</summary>
        DisplayScale4,
        /// <summary>8倍</summary>
        DisplayScale8
    };
}
