using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

// Packs each <Name>.glsl of a folder into <Name>.xnb: an XNB holding one MonoGame effect (MGFX
// version 10, OpenGL profile), as MonoGame's EffectReader and Effect read it. MonoGame's own
// effect compiler needs the Windows D3D compiler, so the effects are written in GLSL here.
//
// A .glsl file holds directives, then the pixel shader:
//   #vertex Sprite                  the vertex shader is Sprite.vert beside it
//   #param float4x4 MatrixTransform parameters in order: float, float2, float3, float4, float4x4,
//   #param float Darks 0.5            optionally followed by their default values
//   #texture Texture 0 [wrap]       a Texture2D parameter read by the pixel shader through a
//                                     sampler2D of the same name on texture/sampler slot n
//   #pixel                          the pixel shader's GLSL follows to the end of the file
// Each stage gets the parameters it names in one `uniform vec4 xs_uniforms_vec4[n]` (one vec4 per
// scalar/vector, four per matrix, the matrix transposed as MonoGame uploads it) and a #define per
// parameter, so the GLSL uses the parameter names as they are. Vertex attributes are found by name:
// position, color, texcoord0, texcoord1.
//
// Usage: dotnet run --project tools/fx -- assets/Content

class Param
{
	public string type, name;
	public float[] values;
	public int slot = -1;
	public bool wrap;
	public int Rows => type == "float4x4" ? 4 : 1;
	public int Columns => type switch { "float" => 1, "float2" => 2, "float3" => 3, _ => 4 };
	public bool Is_texture => type == "texture";
}

static class Program
{
	static readonly Dictionary<string, (int usage, int index)> attributes = new()
	{
		["position"] = (0, 0),
		["color"] = (1, 0),
		["texcoord0"] = (2, 0),
		["texcoord1"] = (2, 1),
	};

	static int Main(string[] args)
	{
		string folder = args.Length > 0 ? args[0] : "assets/Content";
		var files = Directory.GetFiles(folder, "*.glsl").OrderBy(f => f, StringComparer.Ordinal).ToArray();
		if (files.Length == 0)
		{
			Console.Error.WriteLine($"no .glsl effects in {folder}");
			return 1;
		}
		foreach (var file in files)
		{
			byte[] effect = Pack(file, Path.GetFileNameWithoutExtension(file));
			string target = Path.ChangeExtension(file, ".xnb");
			File.WriteAllBytes(target, Xnb(effect));
			Console.WriteLine($"{Path.GetFileName(target)} ({new FileInfo(target).Length} bytes)");
		}
		return 0;
	}

	static byte[] Pack(string file, string name)
	{
		var parameters = new List<Param>();
		string vertex_name = null;
		var pixel = new StringBuilder();
		bool in_pixel = false;

		foreach (var line in File.ReadAllLines(file))
		{
			if (in_pixel)
			{
				pixel.AppendLine(line);
				continue;
			}
			var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			if (words.Length == 0 || !words[0].StartsWith('#'))
				continue;
			switch (words[0])
			{
				case "#vertex": vertex_name = words[1]; break;
				case "#pixel": in_pixel = true; break;
				case "#param":
					var p = new Param() { type = words[1], name = words[2] };
					if (p.Columns == 4 && p.type != "float4" && p.type != "float4x4")
						throw new Exception($"{file}: unknown type {p.type}");
					p.values = new float[p.Rows * p.Columns];
					if (words.Length > 3)
						for (int i = 3; i < words.Length; i++)
							p.values[i - 3] = float.Parse(words[i], CultureInfo.InvariantCulture);
					else if (p.Rows == 4)
						for (int i = 0; i < 4; i++)
							p.values[i * 5] = 1;
					parameters.Add(p);
					break;
				case "#texture":
					parameters.Add(new Param() { type = "texture", name = words[1], slot = int.Parse(words[2]), wrap = words.Length > 3 && words[3] == "wrap" });
					break;
				default: throw new Exception($"{file}: unknown directive {words[0]}");
			}
		}
		if (vertex_name == null || !in_pixel)
			throw new Exception($"{file}: needs #vertex and #pixel");

		string vertex = File.ReadAllText(Path.Combine(Path.GetDirectoryName(file), vertex_name + ".vert"));

		// Constant buffers: 0 for the vertex stage, 1 for the pixel stage (each only if used).
		var buffers = new List<(string name, List<(int index, int offset)> entries, int size)>();
		var shaders = new List<byte[]>();
		shaders.Add(Shader(true, vertex, parameters, buffers));
		shaders.Add(Shader(false, pixel.ToString(), parameters, buffers));

		var body = new MemoryStream();
		var w = new BinaryWriter(body);
		w.Write(buffers.Count);
		foreach (var b in buffers)
		{
			w.Write(b.name);
			w.Write((short)b.size);
			w.Write(b.entries.Count);
			foreach (var e in b.entries)
			{
				w.Write(e.index);
				w.Write((ushort)e.offset);
			}
		}
		w.Write(shaders.Count);
		foreach (var s in shaders)
			w.Write(s);

		w.Write(parameters.Count);
		foreach (var p in parameters)
		{
			if (p.Is_texture)
			{
				w.Write((byte)3);	// EffectParameterClass.Object
				w.Write((byte)7);	// EffectParameterType.Texture2D
			}
			else
			{
				w.Write((byte)(p.Rows == 4 ? 2 : p.Columns == 1 ? 0 : 1));	// Matrix, Scalar, Vector
				w.Write((byte)3);	// EffectParameterType.Single
			}
			w.Write(p.name);
			w.Write("");		// semantic
			w.Write(0);		// annotations
			w.Write((byte)(p.Is_texture ? 0 : p.Rows));
			w.Write((byte)(p.Is_texture ? 0 : p.Columns));
			w.Write(0);		// elements
			w.Write(0);		// struct members
			if (!p.Is_texture)
				foreach (var v in p.values)
					w.Write(v);
		}

		w.Write(1);			// techniques
		w.Write("Main");
		w.Write(0);
		w.Write(1);			// passes
		w.Write("P0");
		w.Write(0);
		w.Write(0);			// vertex shader index
		w.Write(1);			// pixel shader index
		w.Write(false);		// no blend, depth-stencil or rasterizer state of its own
		w.Write(false);
		w.Write(false);
		w.Write(Encoding.ASCII.GetBytes("MGFX"));
		w.Flush();

		byte[] bytes = body.ToArray();
		var result = new MemoryStream();
		var h = new BinaryWriter(result);
		h.Write(Encoding.ASCII.GetBytes("MGFX"));
		h.Write((byte)10);	// MGFX version
		h.Write((byte)0);		// profile: OpenGL
		// The device caches effects by this key, so each effect gets its own (from its name and
		// content).
		h.Write(BitConverter.ToInt32(SHA256.HashData(Encoding.UTF8.GetBytes(name).Concat(bytes).ToArray()), 0));
		h.Write(bytes);
		h.Flush();
		return result.ToArray();
	}

	static byte[] Shader(bool is_vertex, string code, List<Param> parameters, List<(string name, List<(int index, int offset)> entries, int size)> buffers)
	{
		string prefix = is_vertex ? "vs" : "ps";
		string array = prefix + "_uniforms_vec4";
		var header = new StringBuilder("#ifdef GL_ES\nprecision highp float;\nprecision mediump int;\n#endif\n");
		var defines = new StringBuilder();
		var entries = new List<(int index, int offset)>();
		var samplers = new List<Param>();
		int vec4s = 0;

		for (int i = 0; i < parameters.Count; i++)
		{
			var p = parameters[i];
			if (!Regex.IsMatch(code, $@"\b{p.name}\b"))
				continue;
			if (p.Is_texture)
			{
				if (is_vertex)
					throw new Exception($"texture {p.name} in a vertex shader");
				samplers.Add(p);
				defines.Append($"uniform sampler2D {p.name};\n");
				continue;
			}
			entries.Add((i, vec4s * 16));
			if (p.Rows == 4)
				defines.Append($"#define {p.name} mat4({array}[{vec4s}], {array}[{vec4s + 1}], {array}[{vec4s + 2}], {array}[{vec4s + 3}])\n");
			else
				defines.Append($"#define {p.name} ({array}[{vec4s}]{(p.Columns switch { 1 => ".x", 2 => ".xy", 3 => ".xyz", _ => "" })})\n");
			vec4s += p.Rows;
		}
		int buffer = -1;
		if (entries.Count > 0)
		{
			buffer = buffers.Count;
			buffers.Add((array, entries, vec4s * 16));
			header.Append($"uniform vec4 {array}[{vec4s}];\n");
		}
		byte[] glsl = Encoding.ASCII.GetBytes(header.ToString() + defines + code);

		var s = new MemoryStream();
		var w = new BinaryWriter(s);
		w.Write(is_vertex);
		w.Write(glsl.Length);
		w.Write(glsl);
		w.Write((byte)samplers.Count);
		foreach (var p in samplers)
		{
			w.Write((byte)0);			// SamplerType.Sampler2D
			w.Write((byte)p.slot);		// texture slot
			w.Write((byte)p.slot);		// sampler slot
			w.Write(p.wrap);
			if (p.wrap)
			{
				w.Write((byte)0);		// AddressU, V, W: Wrap
				w.Write((byte)0);
				w.Write((byte)0);
				w.Write(new byte[4]);	// border colour
				w.Write((byte)0);		// TextureFilter.Linear
				w.Write(4);			// MaxAnisotropy
				w.Write(0);			// MaxMipLevel
				w.Write(0f);			// MipMapLevelOfDetailBias
			}
			w.Write(p.name);
			w.Write((byte)parameters.IndexOf(p));
		}
		if (buffer < 0)
			w.Write((byte)0);
		else
		{
			w.Write((byte)1);
			w.Write((byte)buffer);
		}

		var found = new List<(string name, int usage, int index)>();
		if (is_vertex)
			foreach (Match m in Regex.Matches(code, @"^\s*attribute\s+\w+\s+(\w+)\s*;", RegexOptions.Multiline))
			{
				string name = m.Groups[1].Value;
				if (!attributes.TryGetValue(name, out var a))
					throw new Exception($"unknown vertex attribute {name}");
				found.Add((name, a.usage, a.index));
			}
		w.Write((byte)found.Count);
		foreach (var a in found)
		{
			w.Write(a.name);
			w.Write((byte)a.usage);
			w.Write((byte)a.index);
			w.Write((short)0);			// location: looked up when the program links
		}
		w.Flush();
		return s.ToArray();
	}

	// XNB version 5, platform 'd' (desktop GL), no compression, one type reader.
	static byte[] Xnb(byte[] effect)
	{
		var s = new MemoryStream();
		var w = new BinaryWriter(s);
		w.Write(Encoding.ASCII.GetBytes("XNBd"));
		w.Write((byte)5);
		w.Write((byte)0);
		w.Write(0);					// file size, filled in below
		w.Write7BitEncodedInt(1);
		w.Write("Microsoft.Xna.Framework.Content.EffectReader");
		w.Write(0);					// reader version
		w.Write7BitEncodedInt(0);		// shared resources
		w.Write7BitEncodedInt(1);		// the object: reader 1
		w.Write(effect.Length);
		w.Write(effect);
		w.Flush();
		byte[] bytes = s.ToArray();
		BitConverter.GetBytes(bytes.Length).CopyTo(bytes, 6);
		return bytes;
	}
}
