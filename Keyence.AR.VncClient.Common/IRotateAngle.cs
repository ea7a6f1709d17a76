/*
 * Exposes an image rotation as a RotateFlipType and in degrees, plus a rotate step.
 */
using System.Drawing;

namespace Keyence.AR.VncClient.Common
{
    public interface IRotateAngle
    {
        RotateFlipType RotateFlipType { get; }

        /// <summary>
        /// 画像の回転角度を90度回転させる
        /// </summary> 
        void RotateImage();

        float GetDegree();
    }
}
