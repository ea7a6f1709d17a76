/*
 * Maps points and rectangles between the client control, the source image and the viewport inside
 * the image, for a VNC view that can be fitted, fixed-scaled or rotated. Each mapping gets a ratio
 * from GetRatioToControl and an image placement from CalcDrawArea. The ratio is the fit ratio (the
 * smaller control-to-image ratio per axis, or 1 for a fixed scale) times the table scale.
 * CalcDrawArea centres the scaled image in the control. Client-to-image removes the draw-area
 * offset, divides by the ratio and adds the viewport origin. Image-to-client reverses this and
 * places the point for the rotation; a ratio of zero makes both return PointF.Empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Keyence.AR.VncClient.Common
{
    /// <summary>
    /// 左上座標系一覧
    /// イメージサイズ座標系：入力画像（元画像）のサイズ基準の座標系
    /// 表示先座標系　　　　：バインニング調整後のコントロールに表示される座標系
    /// ワールド座標系　　　：バインニング調整前の座標系
    /// </summary>
    public static class CoordinateConverter
    {
        /// <summary>
        /// Multiplier for each display scale. Fit maps to 1 because its real size comes from
        /// GetRatioOriginalToControl. A scale not listed here makes GetRatioToControl return 0 and
        /// GetVncDisplayScale throw.
        /// </summary>
        private static readonly Dictionary<VncDisplayScale, float> ScaleRatioTable = new Dictionary<VncDisplayScale, float>
        {
            {VncDisplayScale.DisplayScaleFit,1f},
            {VncDisplayScale.DisplayScale0125,0.125f},
            {VncDisplayScale.DisplayScale025,0.25f},
            {VncDisplayScale.DisplayScale05,0.5f},
            {VncDisplayScale.DisplayScale1,1f},
            {VncDisplayScale.DisplayScale2,2f},
            {VncDisplayScale.DisplayScale4,4f},
            {VncDisplayScale.DisplayScale8,8f},
        };
        /// <summary>
        /// Growth factor that CalcTrimingArea applies to the viewport size when the target
        /// rectangle differs in size from the viewport.
        /// </summary>
        private static readonly float AUTO_BINNING_SCALE_FACTOR = 2f;

        /// <summary>
        /// クライアント座標をイメージ座標に変換して返す。
        /// </summary>
        /// <param name="pointer">マウス座標</param>
        /// <param name="imageSize">Vncサーバから取得したイメージサイズ。</param>
        /// <param name="ctrlInfo">Vncクライアントコントロール情報示すクラス</param>
        public static PointF ConvertClientToImage(Point pointer, Size imageSize, VncClientControlDisplayInfo ctrlInfo)
        {
            //イメージサイズとコントロールのサイズの比率を取得する。
            float ratio = GetRatioToControl(imageSize, ctrlInfo.Size, ctrlInfo.DispScale); // 比率
            
            // GetRatioToControl yields 0 when the image width or height is not positive, or when
            // the scale is not in the table.
            if (ratio <= 0) return PointF.Empty; // NaNが出た場合、これを返す。LoadImageReadyを通過前に呼ばれた場合に発生する可能性がある。

            //画像の拡大位置を取得する。
            RectangleF drawArea = CalcDrawArea(imageSize, ctrlInfo.Size, ctrlInfo.DispScale); // 画像を埋め込んだ位置

            // ビューポートのずれ分も含めて、バインニング調整後の座標を取得する。
            float imgX = ctrlInfo.ViewPortArea.X + (pointer.X - drawArea.X) / ratio; // 座標変換X
            // Example: with ratio 0.5, drawArea.X 10, viewport X 100 and pointer X 60, imgX is 100
            // + (60 - 10) / 0.5 = 200.
            float imgY = ctrlInfo.ViewPortArea.Y + (pointer.Y - drawArea.Y) / ratio; // 座標変換Y

            // Halves round away from zero, so 12.5 becomes 13 and -12.5 becomes -13, not the
            // default to-even result of 12.
            return new PointF((float)Math.Round(imgX, MidpointRounding.AwayFromZero), (float)Math.Round(imgY, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// イメージ座標をクライアント座標に変換して返す。
        /// </summary>
        /// <param name="pointer">操作対象の座標</param>
        /// <param name="imageSize">操作対象の画像サイズ</param>
        /// <param name="ctrlInfo">Vncクライアントコントロール情報示すクラス</param>
        /// <param name="rotateFlipType">操作対象の画像回転</param>
        /// <returns>表示先（VNCコントロール）の座標</returns>
        public static PointF ConvertImageToClient(PointF pointer, Size imageSize, VncClientControlDisplayInfo ctrlInfo, RotateFlipType rotateFlipType = RotateFlipType.RotateNoneFlipNone)
        {
            // The ratio and draw area use the rotated size because a quarter turn swaps the
            // displayed width and height. The viewport is clamped with the unrotated size because
            // pointer is in unrotated image coordinates.
            float ratio = GetRatioToControl(GetRotatedImageSize(rotateFlipType, imageSize), ctrlInfo.Size,ctrlInfo.DispScale);

            if (ratio <= 0) return PointF.Empty; // 比率が取得できない場合は空の座標を返す。Vnc処理が完了する前にパターン選択を選択して設置した場合に発生する可能性がある。

            // 範囲内に正規化する
            // The viewport is shifted inside the image, as CalcDrawFrameRectangle does, so points
            // and frames use the same offset.
            var viewPortCompensate = NormalizeRectangle(ctrlInfo.ViewPortArea, imageSize);
            var drawArea = CalcDrawArea(GetRotatedImageSize(rotateFlipType, imageSize), ctrlInfo.Size, ctrlInfo.DispScale); // 画像描画領域。

            return GetDrawPoint(rotateFlipType, pointer, viewPortCompensate, ratio, drawArea);
        }

        /// <summary>
        /// Only the two quarter turns swap width and height; 180 degrees and every flip type keep
        /// the size as given.
        /// </summary>
        private static Size GetRotatedImageSize(RotateFlipType rotateFlipType, Size imageSize)
        {
            if (rotateFlipType == RotateFlipType.Rotate90FlipNone
                    || rotateFlipType == RotateFlipType.Rotate270FlipNone)
            {
                return new Size(imageSize.Height, imageSize.Width);
            }

            return imageSize;
        }

        /// <summary>
        /// Scales the viewport-relative offset to control pixels, then places it inside drawArea
        /// for the rotation. Example for Rotate90FlipNone with drawArea (0,0,200,100) and offset
        /// (30,20): x = 200 - 20 = 180 and y = 30, so the source's top-left corner lands at the
        /// top-right.
        /// </summary>
        private static PointF GetDrawPoint(RotateFlipType rotateFlipType, PointF targetPoint, RectangleF viewPortArea,
                                            float ratio, RectangleF drawArea)
        {
            var viewX = (targetPoint.X - viewPortArea.X) * ratio;
            var viewY = (targetPoint.Y - viewPortArea.Y) * ratio;

            switch (rotateFlipType)
            {
                case RotateFlipType.RotateNoneFlipNone:
                    return new PointF(drawArea.X + viewX,
                        drawArea.Y + viewY);

                case RotateFlipType.Rotate90FlipNone:
                    return new PointF(drawArea.X + drawArea.Width - viewY,
                        drawArea.Y + viewX);

                case RotateFlipType.Rotate180FlipNone:
                    return new PointF(
                        drawArea.X + drawArea.Width - viewX,
                        drawArea.Y + drawArea.Height - viewY);

                case RotateFlipType.Rotate270FlipNone:
                    return new PointF(
                        drawArea.X + viewY,
                        drawArea.Y + drawArea.Height - viewX);

                // Every value other than the four pure rotations, flip types included, lands here.
                default:
                    // 回転指示が不正な場合
                    return PointF.Empty;
            }
        }

        /// <summary>
        /// 画像からコントロールへの表示倍率を返します
        /// </summary>
        public static float GetRatioToControl(Size imageSize, Size ctrlSize, VncDisplayScale scale)
        {
            // Checks the table first, so an unlisted scale yields 0 instead of the exception
            // GetVncDisplayScale would throw, and callers treat 0 as unusable.
            if (!ScaleRatioTable.ContainsKey(scale))
            {
                return 0f;
            }

            // Example: Fit with a 1280x960 image in a 640x600 control gives min(0.5, 0.625) * 1 =
            // 0.5. DisplayScale2 gives 1 * 2 = 2 whatever the control size.
            return GetRatioOriginalToControl(imageSize, ctrlSize, scale) * GetVncDisplayScale(scale);    //表示用倍率。
        }

        /// <summary>
        /// DisplayScaleに対応する表示倍率を取得して返す。
        /// </summary>
        public static float GetVncDisplayScale(VncDisplayScale displayScale)
        {
            if (!ScaleRatioTable.ContainsKey(displayScale))
            {
                throw new ArgumentOutOfRangeException(string.Empty);
            }

            return ScaleRatioTable[displayScale];
        }

        /// <summary>
        /// 画像の元サイズからコントロールへの比率を返します
        /// </summary>
        private static float GetRatioOriginalToControl(Size imageSize, Size ctrlSize, VncDisplayScale dispScale)
        {
            if (imageSize.Width <= 0 || imageSize.Height <= 0)
            {
                return 0;
            }

            // Any explicit scale keeps the native image size here and leaves the magnification to
            // the table value.
            bool fixedSize = dispScale != VncDisplayScale.DisplayScaleFit;
            if (fixedSize)
            {
                return 1; 
            }

            float ratioX = (float)ctrlSize.Width / imageSize.Width;   //コントロールと表示画像（の元サイズ）の横比率
            float ratioY = (float)ctrlSize.Height / imageSize.Height;  //コントロールと表示画像（の元サイズ）の縦比率
            // Taking the smaller axis ratio keeps the whole image inside the control with its
            // aspect ratio intact.
            return Math.Min(ratioX, ratioY);
        }

        /// <summary>
        /// バインニング調整処理前の座標を返す。
        /// </summary>
        public static RectangleF CalcSrcArea(Rectangle imageRectangle, float binningRatio, RectangleF viewPortArea)
        {
            // Clamps the viewport into an origin-based rectangle of the image size, then divides
            // position and size by binningRatio. Example: binning 2 and viewport (100,40,200,100)
            // give (50,20,100,50).
            var imageArea = new Rectangle(new Point(0, 0), imageRectangle.Size);
            RectangleF area = viewPortArea;
            area = NormalizeRectangle(area, imageArea);

            // 比率で調整
            area.X = (area.Left - imageArea.Left) / binningRatio;
            area.Y = (area.Top - imageArea.Top) / binningRatio;
            area.Width = area.Width / binningRatio;
            area.Height = area.Height / binningRatio;

            return area;
        }

        /// <summary>
        /// Centres the scaled image on each axis where it is smaller than the control. Where it
        /// fills or overflows an axis, that axis starts at 0 and spans the full control length.
        /// Example: a 1280x960 image at ratio 0.5 in a 640x600 control gives 640x480, so X is 0
        /// with width 640, and Y is 60 with height 480.
        /// </summary>
        public static RectangleF CalcDrawArea(Size imageSize, Size ctrlSize, VncDisplayScale displayScale)
        {
            float ratioControlToImage = GetRatioToControl(imageSize, ctrlSize, displayScale); // 画像の元サイズとコントロール間の比率を計算する。

            float imageWidth = ratioControlToImage * imageSize.Width;   // 画像表示横幅。
            float imageHeight = ratioControlToImage * imageSize.Height;  // 画像表示縦幅。

            //コントロールの中央からどれだけオフセットしているのかを算出する。
            float imageOffsetX = (float)Math.Round((ctrlSize.Width - imageWidth) / 2); //画像をコントロール内中央揃えにするためにコントロールの横幅と画像横幅、画像横幅を2で割る
            // Math.Round here uses its default to-even rounding, so a 5-pixel gap gives 2.5 and
            // rounds to 2.
            float imageOffsetY = (float)Math.Round((ctrlSize.Height - imageHeight) / 2); //画像をコントロール内中央揃えにするためにコントロールの縦幅と画像縦幅、画像縦幅を2で割る

            // 画像がコントロールより小さい場合、ずれを調整する。
            bool reflectOffsetX = imageWidth < ctrlSize.Width;
            bool reflectOffsetY = imageHeight < ctrlSize.Height;

            return new RectangleF()
            {
                X = reflectOffsetX ? imageOffsetX : 0,
                Y = reflectOffsetY ? imageOffsetY : 0,
                Width = reflectOffsetX ? imageWidth : ctrlSize.Width,
                Height = reflectOffsetY ? imageHeight : ctrlSize.Height
            };
        }

        /// <summary>
        /// 引数の領域範囲をmaxRectangleで切り詰めて返す
        /// </summary>
        public static RectangleF NormalizeRectangle(RectangleF rect, RectangleF maxRectangle)
        {
            // Keeps the size and moves only X and Y: first up to the left and top edges of
            // maxRectangle, then back so the right and bottom edges fit. Example: rect
            // (90,0,30,10) in max (0,0,100,50) moves to X 70. A rect larger than maxRectangle ends
            // with its origin left of or above it, because the second shift is applied last.
            RectangleF normalizedRectangle = rect;

            normalizedRectangle.X = Math.Max(normalizedRectangle.X, maxRectangle.X);
            normalizedRectangle.Y = Math.Max(normalizedRectangle.Y, maxRectangle.Y);

            // maxRectangleから右、下方向に対してはみ出る場合は、内部に収まるようにする
            if (maxRectangle.Right < normalizedRectangle.Right)
            {
                normalizedRectangle.X -= (normalizedRectangle.Right - maxRectangle.Right);
            }
            if (maxRectangle.Bottom < normalizedRectangle.Bottom)
            {
                normalizedRectangle.Y -= (normalizedRectangle.Bottom - maxRectangle.Bottom);
            }

            return normalizedRectangle;
        }
        /// <summary>
        /// 引数の領域範囲をmaxRectangleで切り詰めて返す
        /// </summary>
        public static RectangleF NormalizeRectangle(RectangleF rect, Rectangle maxRect)
        {
            return NormalizeRectangle(rect, (RectangleF)maxRect);
        }

        /// <summary>
        /// 引数の領域範囲をmaxRectangleで切り詰めて返す
        /// </summary>
        public static RectangleF NormalizeRectangle(RectangleF rect, Size maxSize)
        {
            // Treats maxSize as a rectangle anchored at the origin.
            Rectangle maxRectangle = new Rectangle(new Point(0, 0), maxSize);
            return NormalizeRectangle(rect, maxRectangle);
        }

        /// <summary>
        /// イメージ座標の矩形情報をクライアント座標に変換して返す
        /// </summary>
        /// <param name="rect">イメージ座標の矩形情報</param>
        /// <param name="imageSize">描画対象の画像情報</param>
        /// <param name="viewRectangle">画像描画領域情報</param>
        /// <param name="ctrlInfo">VNCクライアントのディプレイ状態を示すクラス</param>
        public static RectangleF CalcDrawFrameRectangle(RectangleF rect, Size imageSize, Rectangle viewRectangle,
            VncClientControlDisplayInfo ctrlInfo)
        {
            // 幅・高さが負の値の場合は
            // 座標をずらして補正する
            if (rect.Width < 0)
            {
                // Flipping the sign and moving X left by the width gives the same span with a
                // positive size: X 50 with width -20 becomes X 30 with width 20.
                rect.Width = -rect.Width;
                rect.X = rect.X - rect.Width;
            }

            if (rect.Height < 0)
            {
                rect.Height = -rect.Height;
                rect.Y = rect.Y - rect.Height;
            }

            RectangleF area = viewRectangle;
            // Clips the frame to viewRectangle. With no overlap RectangleF.Intersect leaves zero
            // width and height, and scaling keeps them zero.
            area.Intersect(rect);

            float ratio = GetRatioToControl(imageSize, ctrlInfo.Size, ctrlInfo.DispScale);

            RectangleF viewPortArea = NormalizeRectangle(ctrlInfo.ViewPortArea, imageSize);
            // The result is relative to the clamped viewport origin times the ratio. Unlike
            // GetDrawPoint, no drawArea offset or rotation is added.
            area.X = (area.X - viewPortArea.X) * ratio;
            area.Y = (area.Y - viewPortArea.Y) * ratio;
            area.Width = area.Width * ratio;
            area.Height = area.Height * ratio;

            return area;
        }

        /// <summary>
        /// 操作対象の領域情報をトリミング領域座標に変換して返す
        /// </summary>
        /// <param name="imageRectangle">操作対象の領域範囲</param>
        /// <param name="viewPortArea">ビューポート座標</param>
        /// <returns>トリミング領域</returns>
        public static Rectangle CalcTrimingArea(RectangleF imageRectangle, RectangleF viewPortArea)
        {
            // Starts from the viewport size, placed at the viewport origin shifted by the origin
            // of imageRectangle.
            RectangleF area = new RectangleF()
            {
                X = viewPortArea.X + imageRectangle.X,
                Y = viewPortArea.Y + imageRectangle.Y,
                Width = viewPortArea.Width,
                Height = viewPortArea.Height,
            };

            // When the sizes differ, the area is doubled about its centre and then clipped to
            // imageRectangle. Example: viewport (10,10,100,50) with imageRectangle (0,0,400,300)
            // becomes (-40,-15,200,100) and is clipped to (0,0,160,85).
            if (imageRectangle.Width != area.Width || imageRectangle.Height != area.Height)
            {
                float width = area.Width;
                float height = area.Height;

                area.Width *= AUTO_BINNING_SCALE_FACTOR;
                area.Height *= AUTO_BINNING_SCALE_FACTOR;

                area.X -= (area.Width - width) / 2;
                area.Y -= (area.Height - height) / 2;
                // VPからはみ出してる部分を無かったことにする
                area.Intersect(imageRectangle);
            }

            // トリミング領域はワールド座標系
            return Rectangle.Round(area);
        }
    }
}
