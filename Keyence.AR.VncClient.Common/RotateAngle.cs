/*
 * Tracks a quarter-turn rotation state for the VNC view. RotateAngle starts with no rotation, and
 * each RotateImage call moves it one clockwise step through the four pure rotations, wrapping from
 * 270 back to 0. GetDegree reads the matching angle from a second table. EmptyRotateAngle always
 * reports no rotation and ignores RotateImage.
 */
using System.Collections.Generic;
using System.Drawing;

namespace Keyence.AR.VncClient.Common
{
    /// <summary>
    /// VNCで使う回転機能
    /// </summary>
    public sealed class RotateAngle : IRotateAngle
    {

        /// <summary>
        /// Next state for each rotation, so four RotateImage calls return to the start.
        /// </summary>
        private static readonly IDictionary<RotateFlipType, RotateFlipType> SEQUENCE_TABLE = new Dictionary<RotateFlipType, RotateFlipType>
        {
            {RotateFlipType.RotateNoneFlipNone, RotateFlipType.Rotate90FlipNone},
            {RotateFlipType.Rotate90FlipNone, RotateFlipType.Rotate180FlipNone},
            {RotateFlipType.Rotate180FlipNone, RotateFlipType.Rotate270FlipNone},
            {RotateFlipType.Rotate270FlipNone, RotateFlipType.RotateNoneFlipNone},
        };

        /// <summary>
        /// Angle in degrees for each state in SEQUENCE_TABLE.
        /// </summary>
        private static readonly IDictionary<RotateFlipType, float> DEGREE_TABLE = new Dictionary<RotateFlipType, float>
        {
            {RotateFlipType.RotateNoneFlipNone, 0},
            {RotateFlipType.Rotate90FlipNone, 90},
            {RotateFlipType.Rotate180FlipNone, 180},
            {RotateFlipType.Rotate270FlipNone, 270},
        };

        #region  IRotateAngle メンバー

        /// <summary>
        /// 現在の回転角度を取得します
        /// </summary>
        public RotateFlipType RotateFlipType
        {
            get
            {
                return this._rotateFlipType;
            }
        }

        private RotateFlipType _rotateFlipType;

        public RotateAngle()
        {
            this._rotateFlipType = RotateFlipType.RotateNoneFlipNone;
        }

        /// <summary>
        /// 回転させます
        /// </summary>
        public void RotateImage()
        {
            // The field starts at RotateNoneFlipNone and only ever takes values from this table,
            // so this lookup and the one in GetDegree always find their key.
            this._rotateFlipType = SEQUENCE_TABLE[this._rotateFlipType];
        }

        /// <summary>
        /// 現在の角度の中心からの度数を返す
        /// </summary>
        public float GetDegree()
        {
            return DEGREE_TABLE[this._rotateFlipType];
        }
        #endregion
    }

    /// <summary>
    /// 回転を行わないIRotateAngleの実装
    /// </summary>
    public sealed class EmptyRotateAngle : IRotateAngle
    {
        #region IRotateAngle メンバー

        /// <summary>
        /// 現在の回転情報を取得する
        /// </summary>
        public RotateFlipType RotateFlipType
        {
            get
            {
                return RotateFlipType.RotateNoneFlipNone;
            }
        }

        /// <summary>
        /// Does nothing, so RotateFlipType and GetDegree stay fixed at no rotation.
        /// </summary>
        public void RotateImage()
        {
        }

        public float GetDegree()
        {
            return 0.0f;
        }

        #endregion
    }
}
