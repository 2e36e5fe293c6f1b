/*
 * Loads meshes and textures from files under Dir, which must be set before either loader is
 * called. Both loaders log and return null when a file is missing or can't be read, and textures
 * are also skipped on a headless instance.
 */
using System.IO;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace BelvoTec;

internal static class Assets
{
	internal static string Dir;

	internal static Mesh LoadMesh(string name)
	{
		string path = Path.Combine(Dir, name + ".mesh");
		if (!File.Exists(path))
		{
			Plugin.Log.LogError("Missing " + path);
			return null;
		}
		using BinaryReader br = new BinaryReader(File.OpenRead(path));
		// After the four-character tag come the vertex and index counts, then each vertex's
		// position, then normals, then UVs, then the triangle indices, so the reads below must
		// keep this order.
		if (new string(br.ReadChars(4)) != "PTM1")
		{
			Plugin.Log.LogError(path + " isn't a model file from the BelvoTec tools.");
			return null;
		}
		int vertices = br.ReadInt32();
		int indices = br.ReadInt32();
		Vector3[] vert = new Vector3[vertices];
		Vector3[] normal = new Vector3[vertices];
		Vector2[] uv = new Vector2[vertices];
		int[] triangles = new int[indices];
		for (int i = 0; i < vertices; i++)
		{
			vert[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
		}
		for (int i = 0; i < vertices; i++)
		{
			normal[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
		}
		for (int i = 0; i < vertices; i++)
		{
			uv[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
		}
		for (int i = 0; i < indices; i++)
		{
			triangles[i] = br.ReadInt32();
		}
		Mesh mesh = new Mesh
		{
			name = "potato_" + name
		};
		// The default 16-bit index format reaches only 65535 vertices; for example, 70000 vertices
		// need 32-bit indices.
		if (vertices > ushort.MaxValue)
		{
			mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
		}
		mesh.vertices = vert;
		mesh.normals = normal;
		mesh.uv = uv;
		mesh.triangles = triangles;
		mesh.RecalculateTangents();
		mesh.RecalculateBounds();
		return mesh;
	}

	internal static Texture2D LoadTexture(string file, bool linear = false)
	{
		if (GUIManager.IsHeadless())
		{
			return null;
		}
		string path = Path.Combine(Dir, file);
		if (!File.Exists(path))
		{
			Plugin.Log.LogWarning("Missing " + path);
			return null;
		}
		// LoadImage replaces the 2x2 placeholder size with the image's own size.
		Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true, linear)
		{
			name = Path.GetFileNameWithoutExtension(file),
			wrapMode = TextureWrapMode.Clamp
		};
		if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), markNonReadable: true))
		{
			Plugin.Log.LogWarning("Couldn't read " + path);
			return null;
		}
		texture.filterMode = FilterMode.Point;
		return texture;
	}
}
