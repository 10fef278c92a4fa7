using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace StandaloneEditor
{
	/// <summary>
	/// Provides a basic interface for providing reference to a generic resource.
	/// </summary>
	public abstract class ResourceRef
	{
		public object Asset;
		public string Path, Name;

		/// <summary>
		/// Constructs a basic ResourceRef using the provided asset object and path.
		/// </summary>
		/// <param name="asset">The asset to point to, usually exactly or one of Unity's basic asset classes.</param>
		/// <param name="path">The file path that the asset is being imported from.</param>
		protected ResourceRef(object asset, string path)
		{
			// Empty paths also throw ArgumentNullException, not ArgumentException.
			if(string.IsNullOrEmpty(path))
			{
				throw new ArgumentNullException("path", "Path was null or empty!");
			}

			Asset = asset;

			Path = path;
			// Name is the text after the last '/', so "a/b/c.png" gives "c.png". A path with no
			// '/' is used whole, and backslashes are not split.
			Name = path.Substring(path.LastIndexOf('/') + 1);
		}

		/// <summary>
		/// Constructs an empty ResourceRef with only the provided path.
		/// </summary>
		/// <param name="path">The file path that the asset is being imported from.</param>
		protected ResourceRef(string path)
		{
			if(string.IsNullOrEmpty(path))
			{
				throw new ArgumentNullException("path", "Path was null or empty!");
			}

			Path = path;
			Name = path.Substring(path.LastIndexOf('/') + 1);
		}
	}

	/// <summary>
	/// A ResourceRef that points to a Texture.
	/// </summary>
	public class TextureRef : ResourceRef
	{
		/// <summary>
		/// Constructs a ResourceRef that provides a reference to the data at the provided path, if found. If the file doesn't
		/// exist then the reference is left empty/null.
		/// </summary>
		/// <param name="path">The full file path to find the .png/.jpg data at.</param>
		public TextureRef(string path) : base(path)
		{
			if(File.Exists(path))
			{
				// LoadImage resizes the texture to the image, so 1024x1024 is only a starting
				// size. Only .png files get an alpha channel.
				Asset = new Texture2D(1024, 1024, (path.EndsWith(".png") ? TextureFormat.RGBA32 : TextureFormat.RGB24), false);

				if(!Tex.LoadImage(File.ReadAllBytes(path)))
				{
					Debug.LogError("Texture data in file was invalid: " + path);
					// Asset ends up null whenever the file is missing or cannot be decoded, so Tex
					// returns null.
					Asset = null;
				}
			}
			else
			{
				Asset = null;
			}
		}

		/// <summary>
		/// Gets the texture held by this reference, or null if there is none.
		/// </summary>
		public Texture2D Tex
		{
			get
			{
				return Asset as Texture2D;
			}
		}
	}

	/// <summary>
	/// A ResourcRef that points to a JSONObject.
	/// </summary>
	public class JsonRef : ResourceRef
	{
		/// <summary>
		/// Constructs a ResourceRef that provides a reference to the data at the provided path, if found. If the file doesn't
		/// exist then the reference is left empty/null.
		/// </summary>
		/// <param name="path">The full file path to find the .json data at.</param>
		public JsonRef(string path) : base(path)
		{
			if(File.Exists(path))
			{
				Asset = new JSONObject(File.ReadAllText(path), false);
			}
			else
			{
				Asset = null;
			}
		}

		/// <summary>
		/// Gets the JSON held by this reference, or null if there is none.
		/// </summary>
		public JSONObject Json
		{
			get
			{
				return Asset as JSONObject;
			}
		}
	}

	/// <summary>
	/// An ResourceRef that points to a list of ResourceRefs, in the order their files were found.
	/// </summary>
	public class ArchiveRef : ResourceRef
	{
		/// <summary>
		/// Constructs a ResourceRef that provides a reference to the data at the provided path, if found. If the file doesn't
		/// exist, the reference is left empty/null.
		/// </summary>
		/// <param name="path">The full file path to find the .zip data at.</param>
		public ArchiveRef(string path) : base(path)
		{
			if(!path.EndsWith(".zip"))
			{
				throw new FormatException("Path provided was not a .zip file: " + path);
			}
			
			List<ResourceRef> list = new List<ResourceRef>();
			// Takes the text before the first dot, so "x/board.v2.zip" gives "board".
			string name = path.Substring(path.LastIndexOf('/') + 1).Split('.')[0];
			// Archives with the same base name extract into one folder and overwrite each other.
			// Files left from earlier extractions are listed too.
			string cache = Application.temporaryCachePath + "/unzipped/" + name;

			Debug.Log("ArchiveRef -> path = " + path + "\nname = " + name + "\ncache = " + cache);

			using(Ionic.Zip.ZipFile archive = Ionic.Zip.ZipFile.Read(path))
			{
				archive.ExtractAll(cache, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
			}
			
			if(Directory.Exists(cache))
			{
				// For each file, if it's valid data then the asset will be loaded.
				foreach(string file in Directory.GetFiles(cache))
				{
					// The suffix checks are case sensitive, so ".PNG" files only log a warning.
					if(file.EndsWith(".json", StringComparison.InvariantCulture))
					{
						list.Add(new JsonRef(file));
					}
					else if(file.EndsWith(".png", StringComparison.InvariantCulture)
					|| file.EndsWith(".jpg", StringComparison.InvariantCulture))
					{
						list.Add(new TextureRef(file));
					}
					else
					{
						Debug.LogWarning("Unhandled ResourceRef type found at " + file);
					}
				}
			}
			
			// Always a list here, possibly empty, though single refs inside it may hold a null
			// Asset.
			Asset = list;
		}

		/// <summary>
		/// Gets the list of references held by this reference, or null if there is none.
		/// </summary>
		public List<ResourceRef> Archive
		{
			get
			{
				return Asset as List<ResourceRef>;
			}
		}
	}
}
