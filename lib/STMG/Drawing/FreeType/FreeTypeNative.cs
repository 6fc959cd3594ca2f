/*
 * Binds the few FreeType 2 calls and records the drawing code needs, opening the shared library at
 * run time instead of through DllImport. TryLoad probes platform library names and fills the
 * static function pointers from the first library that opens. GetLibrary then calls
 * FT_Init_FreeType once and gives every caller the same library handle. Both methods share one
 * lock, and GetLibrary calls TryLoad while holding it, which works because C# locks are
 * re-entrant. The structs mirror FreeType's C records field by field, so face and glyph pointers
 * returned by FreeType can be read in place.
 */
using System.Runtime.InteropServices;

namespace STMG.Drawing.FreeType
{
	/// <summary>
	/// The parts of FreeType 2 (libfreetype.so.6) used here. C "long" fields are CLong so the
	/// layouts hold on LP64 and LLP64 alike.
	/// </summary>
	internal static unsafe class FT
	{
		/// <summary>
		/// Flag bit for LoadGlyph's int flags argument; with it FreeType renders the loaded glyph
		/// into the slot's bitmap.
		/// </summary>
		public const int LOAD_RENDER = 1 << 2;

		/// <summary>
		/// Every struct here is read through pointers owned by FreeType, so field order and types
		/// must match the C records exactly; moving or retyping one field shifts every field after
		/// it.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct Generic
		{
			public IntPtr data;
			public IntPtr finalizer;
		}

		/// <summary>
		/// Only read through the pointer NewFace returns, never allocated here, so fields past
		/// charmap need not be declared.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct FaceRec
		{
			public CLong num_faces;
			public CLong face_index;
			public CLong face_flags;
			public CLong style_flags;
			public CLong num_glyphs;
			public IntPtr family_name;
			public IntPtr style_name;
			public int num_fixed_sizes;
			public IntPtr available_sizes;
			public int num_charmaps;
			public IntPtr charmaps;
			public Generic generic;
			/// <summary>
			/// The C record's FT_BBox, inlined as four longs in its own field order.
			/// </summary>
			public CLong bbox_x_min, bbox_y_min, bbox_x_max, bbox_y_max;
			public ushort units_per_EM;
			public short ascender;
			public short descender;
			public short height;
			public short max_advance_width;
			public short max_advance_height;
			public short underline_position;
			public short underline_thickness;
			/// <summary>
			/// Slot filled by each LoadGlyph call on this face; its contents hold only until the
			/// next load.
			/// </summary>
			public GlyphSlotRec* glyph;
			public SizeRec* size;
			public IntPtr charmap;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct SizeRec
		{
			public IntPtr face;
			public Generic generic;
			public ushort x_ppem;
			public ushort y_ppem;
			/// <summary>
			/// FreeType keeps these as 16.16 fixed-point scales, and the metric fields below in
			/// 26.6 fixed point.
			/// </summary>
			public CLong x_scale;
			public CLong y_scale;
			public CLong ascender;
			public CLong descender;
			public CLong height;
			public CLong max_advance;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct Bitmap
		{
			public uint rows;
			public uint width;
			/// <summary>
			/// Bytes per row of the buffer, which FreeType allows to be negative for bottom-up
			/// rows, so rows are not always width bytes apart.
			/// </summary>
			public int pitch;
			public byte* buffer;
			public ushort num_grays;
			public byte pixel_mode;
			public byte palette_mode;
			public IntPtr palette;
		}

		/// <summary>
		/// The C FT_GlyphSlotRec, with its nested metrics and advance records flattened into plain
		/// fields in the same order.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct GlyphSlotRec
		{
			public IntPtr library;
			public IntPtr face;
			public IntPtr next;
			public uint glyph_index;
			public Generic generic;
			/// <summary>
			/// The C glyph metrics record, inlined as eight longs in 26.6 fixed point.
			/// </summary>
			public CLong metrics_width, metrics_height, hori_bearing_x, hori_bearing_y, hori_advance, vert_bearing_x, vert_bearing_y, vert_advance;
			public CLong linear_hori_advance;
			public CLong linear_vert_advance;
			/// <summary>
			/// The C advance vector, as two longs in 26.6 fixed point.
			/// </summary>
			public CLong advance_x;
			public CLong advance_y;
			public uint format;
			public Bitmap bitmap;
			public int bitmap_left;
			public int bitmap_top;
		}

		// Entry points, taken from the library TryLoad opened.
		public static delegate* unmanaged<out IntPtr, int> InitFreeType;
		/// <summary>
		/// Arguments: library, path as a null-terminated byte string, face index, and the face out;
		/// returns a FreeType error code, 0 on success.
		/// </summary>
		public static delegate* unmanaged<IntPtr, byte*, CLong, out FaceRec*, int> NewFace;
		public static delegate* unmanaged<FaceRec*, int> DoneFace;
		public static delegate* unmanaged<FaceRec*, uint, uint, int> SetPixelSizes;
		/// <summary>
		/// Returns 0 when the face has no glyph for the character code.
		/// </summary>
		public static delegate* unmanaged<FaceRec*, CULong, uint> GetCharIndex;
		/// <summary>
		/// Arguments: face, glyph index and load flags such as LOAD_RENDER; the result lands in the
		/// face's glyph slot.
		/// </summary>
		public static delegate* unmanaged<FaceRec*, uint, int, int> LoadGlyph;

		/// <summary>
		/// Zero until GetLibrary's first successful FT_Init_FreeType; after that it is never
		/// replaced.
		/// </summary>
		private static IntPtr library;
		private static readonly object library_lock = new object();

		/// <summary>
		/// The process-wide FreeType instance, made on first use.
		/// </summary>
		public static IntPtr GetLibrary()
		{
			// Holding the lock across TryLoad and initialisation means concurrent first callers
			// make only one library.
			lock (library_lock)
			{
				if (library == IntPtr.Zero)
				{
					// The function pointers stay null until TryLoad finds a library, so they must
					// be loaded before InitFreeType is called.
					if (!TryLoad())
						throw new DllNotFoundException("FreeType (libfreetype.so.6) was not found.");
					// On failure library is left zero, so the next call tries the initialisation
					// again.
					int error = InitFreeType(out library);
					if (error != 0)
						throw new InvalidOperationException("FreeType could not start (error " + error + ").");
				}
				return library;
			}
		}

		/// <summary>
		/// Set only after all six exports resolved; if GetExport throws for a missing symbol, it
		/// stays zero and a later call probes again.
		/// </summary>
		private static IntPtr handle;

		/// <summary>
		/// Opens the system's FreeType: libfreetype.so.6 on Linux, freetype6.dll or freetype.dll on
		/// Windows, libfreetype.6.dylib on macOS.
		/// </summary>
		public static bool TryLoad()
		{
			lock (library_lock)
			{
				// Once a library is open, later calls return at once and the function pointers are
				// not replaced.
				if (handle != IntPtr.Zero)
					return true;

				// Names are tried in order, versioned name first, and the first one that opens
				// wins.
				string[] names = OperatingSystem.IsWindows() ? new[] { "freetype6.dll", "freetype.dll" }
					: OperatingSystem.IsMacOS() ? new[] { "libfreetype.6.dylib", "libfreetype.dylib" }
					: new[] { "libfreetype.so.6", "libfreetype.so" };
				foreach (var name in names)
				{
					// Passing the assembly and a null search path uses the runtime's default
					// search for that assembly.
					if (NativeLibrary.TryLoad(name, typeof(FT).Assembly, null, out IntPtr opened))
					{
						InitFreeType = (delegate* unmanaged<out IntPtr, int>)NativeLibrary.GetExport(opened, "FT_Init_FreeType");
						NewFace = (delegate* unmanaged<IntPtr, byte*, CLong, out FaceRec*, int>)NativeLibrary.GetExport(opened, "FT_New_Face");
						DoneFace = (delegate* unmanaged<FaceRec*, int>)NativeLibrary.GetExport(opened, "FT_Done_Face");
						SetPixelSizes = (delegate* unmanaged<FaceRec*, uint, uint, int>)NativeLibrary.GetExport(opened, "FT_Set_Pixel_Sizes");
						GetCharIndex = (delegate* unmanaged<FaceRec*, CULong, uint>)NativeLibrary.GetExport(opened, "FT_Get_Char_Index");
						LoadGlyph = (delegate* unmanaged<FaceRec*, uint, int, int>)NativeLibrary.GetExport(opened, "FT_Load_Glyph");
						// Stored last, so a non-zero handle means every entry point above is set.
						handle = opened;
						return true;
					}
				}
				return false;
			}
		}
	}
}
