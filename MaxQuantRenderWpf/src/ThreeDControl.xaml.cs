/*
 * Draws a square grid of intensity values as a textured 3D surface inside a WPF viewport that a
 * trackball decorator can rotate. Refresh fetches a PixelCount by PixelCount grid for the map
 * model's current zoom window, then CreateContent replaces the scene with an ambient light and the
 * mesh from CreateGeometryModel. Mesh heights come from the grid, while the texture is a 2D image
 * of the same values painted by ViewerFormUtils. Init runs in the constructor and creates
 * modelVisual3D, which CreateContent later fills.
 */
#region Using directives

using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Bitmap2 = BaseLibS.Graph.Bitmap2;

using BaseLibS.Graph;
using MaxQuantLibS.Graph;


#endregion

namespace MaxQuantRenderWpf {
	/// <summary>
	/// Interaction logic for ThreeDControl.xaml
	/// </summary>
	public partial class ThreeDControl : UserControl {
		/// <summary>
		/// Horizontal extent of the surface: each cell is scale / PixelCount wide, for example 600
		/// / 300 = 2 units.
		/// </summary>
		private const double scale = 600;
		/// <summary>
		/// Vertical span of the surface: value zero lands at -maximalH / 2 and the grid maximum at
		/// +maximalH / 2.
		/// </summary>
		private const double maximalH = 700;
		/// <summary>
		/// Filled by Refresh and read through GetValueAt; it stays null until the server session is
		/// initialized.
		/// </summary>
		private double[,] values;
		private ModelVisual3D modelVisual3D;
		private Camera camera;
		private UtilsWpf.TrackballDecorator trackballDecorator;
		internal IMapModel MapModel { get; set; }
		/// <summary>
		/// Grid size on both axes, used for the fetched values, the mesh and the painted texture
		/// alike.
		/// </summary>
		internal int PixelCount { get; set; } = 300;

		public ThreeDControl() {
			Init();
		}

		private double ZoomXMin => MapModel.WindowXMin;
		private double ZoomXMax => MapModel.WindowXMax;
		private double ZoomYMin => MapModel.WindowYMin;
		private double ZoomYMax => MapModel.WindowYMax;

		internal void RefreshMe() {
			Refresh();
		}

		/// <summary>
		/// Prints the control itself, and only when the dialog returns true.
		/// </summary>
		internal void SaveImage() {
			var printDialog = new PrintDialog();
			var result = printDialog.ShowDialog();
			if (result == true) {
				printDialog.PrintVisual(this, "3D peaks");
			}
		}

		/// <summary>
		/// Reverses the second index, so with PixelCount 300, j = 0 reads column 299.
		/// </summary>
		private double GetValueAt(int i, int j) {
			return values[i, PixelCount - 1 - j];
		}

		private GeometryModel3D CreateGeometryModel() {
			var allPositions = new List<Point3D>();
			var allTriangleIndices = new List<int>();
			var allTextureCoordinates = new List<System.Windows.Point>();
			// Half the grid size, used to centre the mesh on the origin: with 300, i from 0 to 298
			// gives i2 from -150 to 148.
			var max = PixelCount / 2;
			// First pass finds the grid maximum, which sets both the vertical offset and the
			// stretch.
			double maximal = double.MinValue;
			for (int i = 0; i < PixelCount; i++) {
				for (int j = 0; j < PixelCount; j++) {
					double v = GetValueAt(i, j);
					if (v > maximal) {
						maximal = v;
					}
				}
			}
			var offset = maximal / 2;
			var scal = scale / PixelCount;
			var mstretch = maximalH / maximal;
			// Each cell uses its neighbours at i + 1 and j + 1, so the loops stop one short and
			// build (PixelCount - 1)² quads.
			for (int i = 0; i < PixelCount - 1; i++) {
				for (int j = 0; j < PixelCount - 1; j++) {
					var v1 = GetValueAt(i, j) - offset;
					var v2 = GetValueAt(i + 1, j + 1) - offset;
					var v3 = GetValueAt(i, j + 1) - offset;
					var v4 = GetValueAt(i + 1, j) - offset;
					var i2 = i - max;
					var j2 = j - max;
					// Corners go around the cell as (i,j), (i+1,j), (i+1,j+1), (i,j+1), and the
					// texture coordinates reuse the centred grid indices in the same order.
					AddRectangle(allPositions, allTriangleIndices, allTextureCoordinates, 
                        new Point3D(i2 * scal, j2 * scal, v1 * mstretch),
						new Point3D((i2 + 1) * scal, j2 * scal, v4 * mstretch), 
                        new Point3D((i2 + 1) * scal, (j2 + 1) * scal, v2 * mstretch),
						new Point3D(i2 * scal, (j2 + 1) * scal, v3 * mstretch), 
                        new System.Windows.Point(i2, j2), 
                        new System.Windows.Point(i2 + 1, j2), 
                        new System.Windows.Point(i2 + 1, j2 + 1), 
                        new System.Windows.Point(i2, j2 + 1));
				}
			}
			MapModel.Adjust(values);
			// Paints the texture at the grid's pixel size, with the same zoom window and the
			// ModelToViewX and ModelToViewY mappings.
			Bitmap2 bm2 = ViewerFormUtils.PaintOnBackBuffer(PixelCount, PixelCount, values, MapModel.XTics,
				MapModel.YTics, MapModel.HorizontalGrid, MapModel.VerticalGrid, MapModel.HorizontalGridColor,
				MapModel.VerticalGridColor, MapModel.HorizontalGridWidth, MapModel.VerticalGridWidth,
				MapModel.HorizontalZeroVisible, MapModel.VerticalZeroVisible, MapModel.HorizontalZeroColor,
				MapModel.VerticalZeroColor, MapModel.HorizontalZeroWidth, MapModel.VerticalZeroWidth, ZoomXMin,
				ZoomXMax, ZoomYMin, ZoomYMax,
				MapModel.RecalTimes, MapModel.RecalMasses, ModelToViewX, ModelToViewY,
				MapModel.SelectedFileIndex, MapModel.GetPeakLineWidth(MapModel.ThreeDVisibleData),
				MapModel.Positive, MapModel.Iresolution, MapModel.ThreeDVisibleData, MapModel.ZIndMin, MapModel.ZIndMax,
				MapModel.Resolution, ViewerFormUtils.pointColor, ViewerFormUtils.pointSymbol, MapModel.Masses,
				MapModel.Times, MapModel.GetColor, MapModel.ServerSession, false, MapModel.ThreeDdiaInd);
			// Transposes the painted image and mirrors it on both axes before it becomes the
			// texture.
			bm2 = bm2.Transpose();
			bm2.MirrorX();
			bm2.MirrorY();
			var bitmap = BaseLib.Graphic.GraphUtils.ToBitmap(bm2);
			return CreateGeometry(allPositions, allTriangleIndices, allTextureCoordinates, bitmap);
		}

		/// <summary>
		/// Linear map from model x to pixels: with window 100 to 200 and width 300, m = 150 gives
		/// 150.
		/// </summary>
		private int ModelToViewX(double m, int width) {
			return (int)System.Math.Round((m - ZoomXMin) / (ZoomXMax - ZoomXMin) * width);
		}

		/// <summary>
		/// Flips the row so larger t sits higher: t at ZoomYMin with height 300 gives y = 0 and
		/// returns 299.
		/// </summary>
		private int ModelToViewY(double t, int height) {
			int y = (int)System.Math.Round((t - ZoomYMin) / (ZoomYMax - ZoomYMin) * height);
			return height - y - 1;
		}

		/// <summary>
		/// The camera sits at x = -1000 looking along +x with z up, so the surface's height axis
		/// appears vertical on screen.
		/// </summary>
		private void Init() {
			camera = new PerspectiveCamera {
				Position = new Point3D(-1000, 0, 0),
				LookDirection = new Vector3D(1, 0, 0),
				UpDirection = new Vector3D(0, 0, 1)
			};
			var viewport3D = new Viewport3D {
				Camera = camera,
				ClipToBounds = true
			};
			modelVisual3D = new ModelVisual3D();
			viewport3D.Children.Add(modelVisual3D);
			trackballDecorator = new UtilsWpf.TrackballDecorator {Content = viewport3D};
			AddChild(trackballDecorator);
		}

		private void CreateContent() {
			var modelGroup = new Model3DGroup();
			// The scene has only a white ambient light, so its colour comes entirely from the
			// texture.
			var light = new AmbientLight {Color = Colors.White};
			modelGroup.Children.Add(light);
			modelGroup.Children.Add(CreateGeometryModel());
			modelVisual3D.Content = modelGroup;
		}

		/// <summary>
		/// Wraps the vertex, index and texture lists in a mesh with a diffuse material that uses
		/// the bitmap as an image brush.
		/// </summary>
		private static GeometryModel3D CreateGeometry(IEnumerable<Point3D> allPositions,
			IEnumerable<int> allTriangleIndices, IEnumerable<System.Windows.Point> allTextureCoordinates, Bitmap bm) {
			var geometry = new GeometryModel3D {
				Geometry = new MeshGeometry3D {
					Positions = new Point3DCollection(allPositions),
					TriangleIndices = new Int32Collection(allTriangleIndices),
					TextureCoordinates = new PointCollection(allTextureCoordinates)
				},
				Material = new DiffuseMaterial {
					Brush = new ImageBrush(ToBitmapSource(bm))
				}
			};
			return geometry;
		}

		/// <summary>
		/// Converts through a GDI HBITMAP and returns null on Win32Exception; the finally block
		/// frees the handle that GetHbitmap created on either path.
		/// </summary>
		private static BitmapSource ToBitmapSource(Bitmap source) {
			System.IntPtr hBitmap = source.GetHbitmap();
			try {
				return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, System.IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
			} catch (System.ComponentModel.Win32Exception ) {
				return null;
			} finally {
				DeleteObject(hBitmap);
			}
		}

		[System.Runtime.InteropServices.DllImport("gdi32.dll")]
		private static extern bool DeleteObject(System.IntPtr hObject);

		/// <summary>
		/// Adds each quad twice with opposite winding, because Material covers only front faces and
		/// the surface must show from both sides.
		/// </summary>
		private static void AddRectangle(ICollection<Point3D> allPositions, ICollection<int> allTriangleIndices,
			ICollection<System.Windows.Point> allTextureCoordinates, Point3D p1, Point3D p2, Point3D p3, Point3D p4,
			System.Windows.Point q1, System.Windows.Point q2, System.Windows.Point q3, System.Windows.Point q4) {
			// i is the index of the quad's first new vertex; this copy's triangles are (0,1,3) and
			// (1,2,3) relative to i.
			int i = allPositions.Count;
			allPositions.Add(p1);
			allPositions.Add(p2);
			allPositions.Add(p3);
			allPositions.Add(p4);
			allTextureCoordinates.Add(q1);
			allTextureCoordinates.Add(q2);
			allTextureCoordinates.Add(q3);
			allTextureCoordinates.Add(q4);
			allTriangleIndices.Add(i);
			allTriangleIndices.Add(i + 1);
			allTriangleIndices.Add(i + 3);
			allTriangleIndices.Add(i + 1);
			allTriangleIndices.Add(i + 2);
			allTriangleIndices.Add(i + 3);
			// The second copy uses the reverse order, (0,3,1) and (1,3,2).
			i = allPositions.Count;
			allPositions.Add(p1);
			allPositions.Add(p2);
			allPositions.Add(p3);
			allPositions.Add(p4);
			allTextureCoordinates.Add(q1);
			allTextureCoordinates.Add(q2);
			allTextureCoordinates.Add(q3);
			allTextureCoordinates.Add(q4);
			allTriangleIndices.Add(i);
			allTriangleIndices.Add(i + 3);
			allTriangleIndices.Add(i + 1);
			allTriangleIndices.Add(i + 1);
			allTriangleIndices.Add(i + 3);
			allTriangleIndices.Add(i + 2);
		}

		/// <summary>
		/// Sets a window from the view if none exists. If the session is not initialized, it
		/// returns and leaves values and the scene unchanged.
		/// </summary>
		private void Refresh() {
			if (!MapModel.HasWindow) {
				MapModel.SetWindowFromView();
			}
			if (!MapModel.ServerSession.IsInitialized()) {
				return;
			}
			values = MapModel.ServerSession.GetValues(PixelCount, PixelCount, ZoomXMin, ZoomXMax,
				ZoomYMin, ZoomYMax, MapModel.Blur, MapModel.RecalMasses, MapModel.RecalTimes,
				MapModel.ReadCentroids(MapModel.ThreeDVisibleData), 1, MapModel.SelectedFileIndex, MapModel.Positive,
				MapModel.Iresolution, MapModel.ThreeDVisibleData, MapModel.ZIndMin, MapModel.ZIndMax,
				MapModel.Resolution, MapModel.UseDotNetCore, 0);
			// Rebuilds the entire model group from the new grid each time.
			CreateContent();
			InvalidateVisual();
		}

	    /// <summary>
	    /// Passes the rotation on to the trackball decorator that holds the viewport.
	    /// </summary>
	    internal void SetRotateTransform(AxisAngleRotation3D aard) {
	        trackballDecorator.SetRotateTransform(aard);
	    }
	}
}
