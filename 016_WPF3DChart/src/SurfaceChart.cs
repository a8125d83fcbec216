/*
 * Turns a RawReport grid into a WPF GeometryModel3D, drawn either as a continuous surface or as
 * one box per cell. Each vertex is coloured by a texture coordinate that points into a 64x64
 * pseudo-colour bitmap. InitChart must run first, because BuildChart, BuildChartBar and FitChart
 * read the spacing, centring offsets and scale it derives from the canvas size. Two shared
 * matrices drive the view. The fitting matrix, set by FitChart, centres and sizes the chart; the
 * view matrix is reset by SetDefaultView and extended by RotateChart and TranslateChart.
 * TransformModel3D rebuilds the model transform from both after every change.
 */
using Shared;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace WPF3DChart
{
    /// <summary>
    /// 3D Surface chart
    /// </summary>
    public class SurfaceChart
    {
        /// <summary>
        /// View matrix: SetDefaultView resets it, while RotateChart and TranslateChart append to
        /// it. It is applied after the fitting matrix.
        /// </summary>
        private Matrix3D _transformMatrix = new Matrix3D();
        /// <summary>
        /// Centres the grid on the origin and scales it into the camera view cube; FitChart
        /// rebuilds it from scratch each call.
        /// </summary>
        private Matrix3D _fittingMatrix = new Matrix3D();
        private DiffuseMaterial _foreMaterial;
        private DiffuseMaterial _backMaterial;
        private double _cX, _cY, _scale;
        /// <summary>
        /// Step is the gap between surface grid points (n points, n - 1 gaps); Side is the width of
        /// a bar cell (n cells).
        /// </summary>
        private double _wStep, _hStep, _wSide, _hSide;
        private int _width, _height;

        public SurfaceChart(double viewCube, double scale)
        {
            CameraViewCube = viewCube;
            ScaleFactor = scale;

            // Front faces show the heat map texture and back faces are plain gray, so the
            // underside of the surface reads as gray.
            _foreMaterial = CreateHeatMap();
            _backMaterial = new DiffuseMaterial();
            _backMaterial.Brush = new SolidColorBrush(Colors.Gray);

            Model3D = new GeometryModel3D();
            Model3D.BackMaterial = _backMaterial;
            Model3D.Material = _foreMaterial;
            CreateHeatMap();
            // TransformModel3D casts this to Transform3DGroup, so it must stay a group.
            Model3D.Transform = new Transform3DGroup();
        }

        #region Public members
        public GeometryModel3D Model3D { get; set; }
        public double CameraViewCube { get; set; }

        public double ScaleFactor { get; set; }

        public int ZMax { get; set; }

        public int ZMin { get; set; }

        /// <summary>
        /// Initialize basic chart specifications
        /// </summary>
        /// <param name="width">Width of the drawing canvas</param>
        /// <param name="height">Height of the drawing canvas</param>
        public void InitChart(int row, int col, int width, int height)
        {
            _width  = width;
            _height = height;

            // Zero spacing makes BuildChart and BuildChartBar return without building anything.
            if (row < 2 || col < 2)
            {
                _wStep = _hStep = 0;
                _wSide = _hSide = 0;
                return;
            }

            // Step is the spacing between grid points, so n points span n - 1 gaps across the
            // canvas. Columns run along the width and rows along the height.
            _wStep = (double)width / (col - 1);
            _hStep = (double)height / (row - 1);

            // Bars tile the canvas exactly. For width 300 and col 4, _wStep is 100 (surface points
            // at 0..300) and _wSide is 75 (cells 0..300).
            _wSide = (double)width / col;
            _hSide = (double)height / row;

            // Negative half sizes; FitChart translates by these to move the canvas centre onto the
            // origin.
            _cY = height * -0.5;
            _cX = width  * -0.5;
            // Using the larger side keeps the whole grid inside the cube. For 400x300, ScaleFactor
            // 1 and cube 2, _scale is 2 / 400 = 0.005.
            if (height > width)
                _scale = ScaleFactor * CameraViewCube / height;
            else
                _scale = ScaleFactor * CameraViewCube / width;
        }

        /// <summary>
        /// Build chart geometry
        /// Initialise chart, need to call InitChart() before this
        /// </summary>
        /// <param name="report">Report to be plotted</param>
        /// <param name="heatMapMax">Current HeatMap upper limit</param>
        /// <param name="heatMapMin">Current HeatMap lower limit</param>
        public void BuildChart(RawReport report, int heatMapMax, int heatMapMin)
        {
            if ((_wStep == 0) || (_hStep == 0) || 
                report == null  || report.Matrix.Count < 2 || report.Matrix[0].Count < 2)
                return;

            MeshGeometry3D m = new MeshGeometry3D();

            // The raw data range is kept in the public properties; it also serves as the colour
            // range below.
            ZMax = report.MaxRawPixelValue;
            ZMin = report.MinRawPixelValue;
            // Equal limits mean no colour range was chosen, so the data range is used instead.
            if (heatMapMax == heatMapMin)
            {
                heatMapMax = ZMax;
                heatMapMin = ZMin;
            }

            double y, x, z;
            for (int r = 0; r < report.TxCount; r++)
                for (int c = 0; c < report.RxCount; c++)
                {
                    // Row 0 sits at y = height and later rows step down; columns run right from x
                    // = 0, and z is the raw value.
                    y = _height - r * _hStep;
                    x = c * _wStep;
                    z = report[r][c].Value;
                    m.Positions.Add(new Point3D(x, y, z));

                    int heatMap;

                    // Normalises the value into 0..1, clamps it, and scales it to an index 0..4095
                    // into the 4096 texels. With limits 0..200, a value of 50 gives 0.25 and index
                    // 1023.
                    if (heatMapMax - heatMapMin > 0)
                    {
                        double x1 = ((double)report[r][c].Value - heatMapMin) / (heatMapMax - heatMapMin);
                        if (x1 < 0) x1 = 0;
                        if (x1 > 1) x1 = 1;
                        heatMap = (int)(4095 * x1);
                    }
                    else
                        heatMap = 0;

                    // The index is split into column (mod 64) and row (div 64), matching the
                    // layout in CreateHeatMap. Index 1023 gives column 63 and row 15, so the
                    // coordinate is (63/64, 15/64).
                    double xMap = heatMap % 64;
                    double yMap = heatMap / 64;

                    m.TextureCoordinates.Add(new Point(xMap / 64, yMap / 64));

                    // Every cell except those in the last row or column adds two triangles. Vertex
                    // numbers equal r * RxCount + c, the order positions were added: n2 is the
                    // next column and n3 the next row.
                    if (r < report.TxCount - 1 && c < report.RxCount - 1)
                    {
                        /*   n1------n3
                         *   |  \      |
                         *   |     \   |
                         *  n2-------n4
                         */
                        int n1 = r * report.RxCount + c;
                        int n2 = n1 + 1;
                        int n3 = (r + 1) * report.RxCount + c;
                        int n4 = n3 + 1;

                        // The winding order decides which side counts as front (heat map) and
                        // which as back (gray).
                        m.TriangleIndices.Add(n1);
                        m.TriangleIndices.Add(n3);
                        m.TriangleIndices.Add(n2);

                        m.TriangleIndices.Add(n2);
                        m.TriangleIndices.Add(n3);
                        m.TriangleIndices.Add(n4);
                    }
                }

            Model3D.Geometry = m;
        }

        /// <summary>
        /// Build bar chart geometry
        /// </summary>
        /// <param name="report">Report to be plotted</param>
        /// <param name="heatMapMax">Current HeatMap upper limit</param>
        /// <param name="heatMapMin">Current HeatMap lower limit</param>
        public void BuildChartBar(RawReport report, int heatMapMax, int heatMapMin)
        {
            if ((_wSide == 0) || (_hSide == 0) ||
                report == null || report.Matrix.Count < 2 || report.Matrix[0].Count < 2)
                return;

            MeshGeometry3D m = new MeshGeometry3D();

            ZMax = report.MaxRawPixelValue;
            ZMin = report.MinRawPixelValue;
            if (heatMapMax == heatMapMin)
            {
                heatMapMax = ZMax;
                heatMapMin = ZMin;
            }

            double y, x, z;
            for (int r = 0; r < report.TxCount; r++)
                for (int c = 0; c < report.RxCount; c++)
                {
                    // Each cell becomes a box of eight vertices, four at ZMin and four at the cell
                    // value. The box spans x..x+_wSide and y-_hSide..y.
                    y = _height - r * _hSide;
                    x = c * _wSide;
                    z = report[r][c].Value;
                    m.Positions.Add(new Point3D(x, y - _hSide, ZMin));
                    m.Positions.Add(new Point3D(x + _wSide, y - _hSide, ZMin));
                    m.Positions.Add(new Point3D(x, y, ZMin));
                    m.Positions.Add(new Point3D(x + _wSide, y, ZMin));

                    m.Positions.Add(new Point3D(x, y - _hSide, z));
                    m.Positions.Add(new Point3D(x + _wSide, y - _hSide, z));
                    m.Positions.Add(new Point3D(x, y, z));
                    m.Positions.Add(new Point3D(x + _wSide, y, z));

                    int heatMap;

                    if (heatMapMax - heatMapMin > 0)
                    {
                        double x1 = ((double)report[r][c].Value - heatMapMin) / (heatMapMax - heatMapMin);
                        if (x1 < 0) x1 = 0;
                        if (x1 > 1) x1 = 1;
                        heatMap = (int)(4095 * x1);
                    }
                    else
                        heatMap = 0;

                    double xMap = heatMap % 64;
                    double yMap = heatMap / 64;
                    // Base vertices take texel (0,0), the lowest colour, and top vertices take the
                    // value's colour. The side faces interpolate between these two coordinates.
                    for (int i = 0; i < 4; i++)
                        m.TextureCoordinates.Add(new Point(0, 0));
                    for (int i = 0; i < 4; i++)
                        m.TextureCoordinates.Add(new Point(xMap / 64, yMap / 64));


                    /*         4------5
                     *        /|     /|
                     *       / |    / |
                     *      6------7  |
                     *      |  0---|--1
                     *      | /    | /
                     *      |/     |/
                     *      2------3
                     */
                    int r1  = (r * report.RxCount + c) * 8;
                    int r2  = r1 + 1;
                    int r3  = r1 + 2;
                    int r4  = r1 + 3;
                    int r5  = r1 + 4;
                    int r6  = r1 + 5;
                    int r7  = r1 + 6;
                    int r8  = r1 + 7;

                    // Base face at ZMin, made of r1..r4.
                    m.TriangleIndices.Add(r3);
                    m.TriangleIndices.Add(r4);
                    m.TriangleIndices.Add(r2);
                    m.TriangleIndices.Add(r3);
                    m.TriangleIndices.Add(r2);
                    m.TriangleIndices.Add(r1);

                    // Face at x + _wSide (r2, r4, r6, r8), followed by the top face at the value
                    // (r5..r8).
                    m.TriangleIndices.Add(r8);
                    m.TriangleIndices.Add(r2);
                    m.TriangleIndices.Add(r4);
                    m.TriangleIndices.Add(r8);
                    m.TriangleIndices.Add(r6);
                    m.TriangleIndices.Add(r2);
                    m.TriangleIndices.Add(r7);
                    m.TriangleIndices.Add(r6);
                    m.TriangleIndices.Add(r8);
                    m.TriangleIndices.Add(r7);
                    m.TriangleIndices.Add(r5);
                    m.TriangleIndices.Add(r6);

                    // Face at x (r1, r3, r5, r7).
                    m.TriangleIndices.Add(r7);
                    m.TriangleIndices.Add(r3);
                    m.TriangleIndices.Add(r1);
                    m.TriangleIndices.Add(r7);
                    m.TriangleIndices.Add(r1);
                    m.TriangleIndices.Add(r5);

                    // Face at the cell's upper y edge (r3, r4, r7, r8).
                    m.TriangleIndices.Add(r3);
                    m.TriangleIndices.Add(r8);
                    m.TriangleIndices.Add(r4);
                    m.TriangleIndices.Add(r3);
                    m.TriangleIndices.Add(r7);
                    m.TriangleIndices.Add(r8);

                    // Face at y - _hSide (r1, r2, r5, r6). Together with the groups above, this
                    // closes all six faces of the box.
                    m.TriangleIndices.Add(r1);
                    m.TriangleIndices.Add(r2);
                    m.TriangleIndices.Add(r6);
                    m.TriangleIndices.Add(r1);
                    m.TriangleIndices.Add(r6);
                    m.TriangleIndices.Add(r5);
                }

            Model3D.Geometry = m;
        }

        /// <summary>
        /// Recover transform martix to default
        /// </summary>
        public void SetDefaultView()
        {
            _transformMatrix.SetIdentity();
            // A 90-degree turn about X moves the value axis Z onto the view's Y axis, so values
            // stand upright.
            _transformMatrix.Rotate(new Quaternion(new Vector3D(1, 0, 0), -90));
            TransformModel3D();
        }

        /// <summary>
        /// Translate the chart into the camera view cube
        /// </summary>
        /// <param name="zMin">Z minimum of the chart</param>
        /// <param name="zMax">Z maximum of the chart</param>
        public void FitChart(double zMin, double zMax)
        {
            _fittingMatrix.SetIdentity();
            // Matrix3D appends operations, so the translation runs before the scale. The
            // translation centres the canvas and value range on the origin; the scale then shrinks
            // x and y by _scale and z so the value range spans ScaleFactor * CameraViewCube. For
            // zMin 0, zMax 100, cube 2 and factor 1, z shifts by -50 and scales by 0.02, giving
            // -1..1.
            _fittingMatrix.Translate(new Vector3D(_cX, _cY, -(zMin + zMax) / 2));
            double zi = (zMax - zMin) / CameraViewCube;
            _fittingMatrix.Scale(new Vector3D(_scale, _scale, ScaleFactor / zi));
            TransformModel3D();
        }

        /// <summary>
        /// 3D translate chart
        /// </summary>
        /// <param name="x">X offset</param>
        /// <param name="y">Y offset</param>
        /// <param name="z">Z offset</param>
        public void TranslateChart(double x, double y, double z)
        {
            // Appended after earlier operations, so the offset is in the current view axes rather
            // than the data's axes.
            _transformMatrix.Translate(new Vector3D(x, y, z));
            TransformModel3D();
        }

        /// <summary>
        /// Rotate chart
        /// </summary>
        /// <param name="x">Offset of angles from background X</param>
        /// <param name="y">Offset of angles from background Y</param>
        /// <param name="z">Offset of angles from background Z</param>
        public void RotateChart(double x, double y, double z)
        {
            // Rotations are appended in X, Y, Z order; swapping the order gives a different
            // result.
            _transformMatrix.Rotate(new Quaternion(new Vector3D(1, 0, 0), x));
            _transformMatrix.Rotate(new Quaternion(new Vector3D(0, 1, 0), y));
            _transformMatrix.Rotate(new Quaternion(new Vector3D(0, 0, 1), z));
            TransformModel3D();
        }

        /// <summary>
        /// Utility method to transform model 3D
        /// Call this after transform the model
        /// </summary>
        private void TransformModel3D()
        {
            lock(this)
            {
                // Fitting comes first and the view second, so rotations turn about the centred
                // origin. Matrix3D is a struct, so each call wraps the current values in new
                // transforms.
                Transform3DGroup transformCube = Model3D.Transform as Transform3DGroup;
                transformCube.Children.Clear();
                transformCube.Children.Add(new MatrixTransform3D(_fittingMatrix));
                transformCube.Children.Add(new MatrixTransform3D(_transformMatrix));
            }
        }
        #endregion

        #region Private members

        private DiffuseMaterial CreateHeatMap()
        {
            DiffuseMaterial m = new DiffuseMaterial();
            PixelFormat pf = PixelFormats.Bgr24;
            // Rounds bits up to whole bytes; Bgr24 gives 3 bytes per pixel and a stride of 192.
            int bytesPerPixel = (pf.BitsPerPixel + 7) / 8;
            int stride = bytesPerPixel * 64;
            byte[] pixels = new byte[stride * 64];
            for (int i = 0; i < 64; i++)
                for (int j = 0; j < 64; j++)
                {
                    // Texel (row i, column j) gets the fraction (i * 64 + j) / 4096, the same
                    // index layout BuildChart uses to pick coordinates. Bytes are written B, G, R
                    // to match Bgr24.
                    double temp = (double)j + i * 64.0;
                    temp = temp / 4096;
                    Color color = PseudoColor.GetColor(temp); 
                    pixels[i * stride + j * bytesPerPixel + 0] = color.B;
                    pixels[i * stride + j * bytesPerPixel + 1] = color.G;
                    pixels[i * stride + j * bytesPerPixel + 2] = color.R;
                }
            // 96 DPI, no palette; wrapping the bitmap in an ImageBrush lets it serve as the mesh
            // texture.
            WriteableBitmap wbBitmap = new WriteableBitmap(BitmapSource.Create(64, 64, 96, 96, pf, null, pixels, stride));
            ImageBrush ib = new ImageBrush(wbBitmap);
            ib.ViewportUnits = BrushMappingMode.Absolute;
            m.Brush = ib;

            return m;
        }
        
        #endregion
    }
}
