/*
 * Keeps an editable grid of tiles and converts it to and from a JSON map format. In that format,
 * each tile is a two-byte big-endian index into a dictionary of distinct locations, and the index
 * block is zlib-compressed. Load checks the size and the indexes and maps ids to library types,
 * and ExportJson reverses this. Save writes the same JSON to a local Maps folder and to each
 * server data folder found by walking up from the executable's directory. The static lookup
 * helpers search those same folders for map files and world configs.
 */
using RenlaLio.Assets.Libraries;
using RenlaLio.State;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace RenlaLio.Screens.MapEditor
{
	/// <summary>
	/// Editor state for one cell: a null ObjectType means no object, and a null Region means no
	/// region.
	/// </summary>
	public sealed class MapEditorTileData
	{
		public ushort GroundType;
		public ushort? ObjectType;
		public string Region;
	}

	/// <summary>
	/// Mutable map document used by the custom map editor.
	/// </summary>
	public sealed class MapEditorDocument
	{
		public const string DefaultMapName = "CustomSpawner";
		public int Width { get; }
		public int Height { get; }
		/// <summary>
		/// Indexed as [x, y]. The constructor gives each cell its own instance, so editing a tile
		/// changes the document in place.
		/// </summary>
		public MapEditorTileData[,] Tiles { get; }

		/// <summary>
		/// Every cell gets a separate tile object with the given ground, no object and no region.
		/// </summary>
		public MapEditorDocument(int width, int height, ushort groundType)
		{
			Width = width;
			Height = height;
			Tiles = new MapEditorTileData[width, height];

			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
					Tiles[x, y] = new MapEditorTileData { GroundType = groundType };
		}

		/// <summary>
		/// Creates a square map, 300 by 300 unless told otherwise, filled with Const.DefaultTile.
		/// </summary>
		public static MapEditorDocument CreateDefault(int size = 300) =>
			new(size, size, Const.DefaultTile);

		public static MapEditorDocument Load(string path)
		{
			JsonMap json = JsonConvert.DeserializeObject<JsonMap>(File.ReadAllText(path));
			// Each side must be from 1 to 512, so the tile count never exceeds 512 * 512.
			if (json == null || json.width is < 1 or > 512 || json.height is < 1 or > 512)
				throw new InvalidDataException("Unsupported map dimensions.");

			byte[] tileIndexes = Decompress(json.data);
			// Each tile needs two bytes, and any bytes past width * height * 2 are ignored.
			if (tileIndexes.Length < json.width * json.height * 2)
				throw new InvalidDataException("Map tile data is incomplete.");

			var document = new MapEditorDocument(json.width, json.height, Const.DefaultTile);
			for (int y = 0; y < document.Height; y++)
			{
				for (int x = 0; x < document.Width; x++)
				{
					// Tiles are stored in row order: on a 3-wide map, tile (2, 1) reads bytes (1 *
					// 3 + 2) * 2 = 10 and 11, and the bytes 0x01 and 0x02 give index 258.
					int dataIndex = (y * document.Width + x) * 2;
					ushort dictionaryIndex = (ushort)((tileIndexes[dataIndex] << 8) | tileIndexes[dataIndex + 1]);
					if (dictionaryIndex >= json.dict.Length)
						throw new InvalidDataException($"Invalid tile dictionary index: {dictionaryIndex}.");

					JsonLocation location = json.dict[dictionaryIndex];
					MapEditorTileData tile = document.Tiles[x, y];
					// A missing or unknown ground id falls back to Const.DefaultTile instead of
					// failing the load.
					tile.GroundType = location.ground != null &&
						GroundLibrary.IdToTileType.TryGetValue(location.ground, out ushort groundType) ? groundType : Const.DefaultTile;
					// Only the first object and the first region are kept. An unknown object id
					// leaves ObjectType null.
					if (location.objs is { Length: > 0 } &&
						ObjectLibrary.IdToObjectType.TryGetValue(location.objs[0].id, out ushort objectType))
						tile.ObjectType = objectType;
					if (location.regions is { Length: > 0 })
						tile.Region = location.regions[0].id;
				}
			}

			return document;
		}

		/// <summary>Writes the document where local and server world loaders both consume it.</summary>
		public string Save(string mapName = DefaultMapName)
		{
			// Overwrites any existing file of that name in every target folder and returns the
			// local path.
			string fileName = SafeMapName(mapName) + ".jm";
			string json = ExportJson();
			string localDirectory = Path.Combine(Settings.LocalFolderPath, "Maps");
			Directory.CreateDirectory(localDirectory);
			string localPath = Path.Combine(localDirectory, fileName);
			File.WriteAllText(localPath, json);
			foreach (string serverDirectory in FindServerMapDirectories())
				File.WriteAllText(Path.Combine(serverDirectory, fileName), json);
			return localPath;
		}

		/// <summary>
		/// Builds the same path that Save returns, without checking that the file exists.
		/// </summary>
		public static string GetSavedMapPath(string mapName = DefaultMapName) =>
			Path.Combine(Settings.LocalFolderPath, "Maps", SafeMapName(mapName) + ".jm");

		/// <summary>
		/// Removes characters that are invalid in file names, so "my/map" becomes "mymap"; if only
		/// whitespace or nothing remains, DefaultMapName is used.
		/// </summary>
		private static string SafeMapName(string mapName)
		{
			string safeName = string.Concat(mapName.Where(c => !Path.GetInvalidFileNameChars().Contains(c)));
			return string.IsNullOrWhiteSpace(safeName) ? DefaultMapName : safeName;
		}

		public static IReadOnlyList<string> FindEditableMaps()
		{
			// The case-insensitive set drops a path that is listed twice. Maps with the same name
			// in different folders have different full paths, so both are kept.
			var maps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (string directory in FindMapDirectories())
				if (Directory.Exists(directory))
					foreach (string map in Directory.EnumerateFiles(directory, "*.jm"))
						maps.Add(map);
			// Sorted by file name without the extension.
			return maps.OrderBy(path => Path.GetFileNameWithoutExtension(path)).ToArray();
		}

		/// <summary>
		/// Looks in the server data folder first, then in Resources/World/Data under the base
		/// directory and each of its ancestors, and returns null if none has the file.
		/// </summary>
		public static string FindBundledMap(string fileName)
		{
			string serverDirectory = FindServerMapDirectory();
			if (serverDirectory != null)
			{
				string serverMapPath = Path.Combine(serverDirectory, fileName);
				if (File.Exists(serverMapPath)) return serverMapPath;
			}

			for (DirectoryInfo directory = new(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
			{
				string mapPath = Path.Combine(directory.FullName,
					"Resources", "World", "Data", fileName);
				if (File.Exists(mapPath)) return mapPath;
			}
			return null;
		}

		public static string FindConfiguredWorldMap(string worldName)
		{
			string configPath = FindBundledWorldConfig(worldName);
			if (configPath == null) return null;
			JsonWorldConfig config = JsonConvert.DeserializeObject<JsonWorldConfig>(File.ReadAllText(configPath));
			// Returns the first non-blank entry of Maps, or null when there is no config, it does
			// not parse, or it lists no usable map.
			return config?.Maps?.FirstOrDefault(map => !string.IsNullOrWhiteSpace(map));
		}

		private string ExportJson()
		{
			var dictionary = new List<JsonLocation>();
			// Maps each distinct (ground, object, region) combination to its dictionary slot, with
			// slots assigned in the order they are first seen in row order.
			var indexes = new Dictionary<TileKey, ushort>();
			using var tileData = new MemoryStream(Width * Height * 2);

			for (int y = 0; y < Height; y++)
			{
				for (int x = 0; x < Width; x++)
				{
					MapEditorTileData tile = Tiles[x, y];
					// A null region and an empty one produce the same key.
					var key = new TileKey(tile.GroundType, tile.ObjectType, tile.Region ?? string.Empty);
					if (!indexes.TryGetValue(key, out ushort dictionaryIndex))
					{
						// The checked cast throws an OverflowException when a 65,537th distinct
						// location is reached, because indexes must fit in two bytes.
						dictionaryIndex = checked((ushort)dictionary.Count);
						indexes.Add(key, dictionaryIndex);
						dictionary.Add(CreateLocation(tile));
					}

					// Writes the high byte first, which matches how Load rebuilds the index.
					tileData.WriteByte((byte)(dictionaryIndex >> 8));
					tileData.WriteByte((byte)dictionaryIndex);
				}
			}

			var mapJson = new JsonMap
			{
				width = Width,
				height = Height,
				data = Compress(tileData.ToArray()),
				dict = dictionary.ToArray()
			};
			return JsonConvert.SerializeObject(mapJson, Formatting.None);
		}

		private static JsonLocation CreateLocation(MapEditorTileData tile)
		{
			// A ground type missing from the library is written with a null id, which Load reads
			// back as Const.DefaultTile.
			string ground = GroundLibrary.TypeToGroundProps.TryGetValue(tile.GroundType, out var groundProps) ? groundProps.ObjectId : null;
			JsonObject[] objects = null;
			if (tile.ObjectType.HasValue && ObjectLibrary.TypeToObjectProps.TryGetValue(tile.ObjectType.Value, out var objectProps))
				objects = [new JsonObject { id = objectProps.ObjectId, name = string.Empty }];
			JsonObject[] regions = string.IsNullOrWhiteSpace(tile.Region) ? null : [new JsonObject { id = tile.Region }];
			return new JsonLocation { ground = ground, objs = objects, regions = regions };
		}

		private static byte[] Compress(byte[] data)
		{
			using var output = new MemoryStream();
			// leaveOpen keeps output usable after this inner block disposes the zlib stream.
			// Disposing it flushes the last compressed block, so ToArray must come after the block
			// ends.
			using (var stream = new ZLibStream(output, CompressionLevel.Optimal, true))
				stream.Write(data);
			return output.ToArray();
		}

		/// <summary>
		/// Inflates the whole payload into memory.
		/// </summary>
		private static byte[] Decompress(byte[] data)
		{
			using var input = new MemoryStream(data);
			using var stream = new ZLibStream(input, CompressionMode.Decompress);
			using var output = new MemoryStream();
			stream.CopyTo(output);
			return output.ToArray();
		}

		/// <summary>
		/// Returns the first preferred ground name the library knows. Otherwise it returns any
		/// ground type other than Const.DefaultTile, and First throws if there is none.
		/// </summary>
		internal static ushort FindDefaultGround()
		{
			string[] preferredGrounds = { "Grass", "Light Grass", "Dark Grass", "Light Sand" };
			foreach (string preferredGround in preferredGrounds)
				if (GroundLibrary.IdToTileType.TryGetValue(preferredGround, out ushort type))
					return type;
			return GroundLibrary.TypeToGroundProps.Keys.First(type => type != Const.DefaultTile);
		}

		/// <summary>
		/// Yields the local folder first, whether or not it exists; callers check that it exists.
		/// </summary>
		private static IEnumerable<string> FindMapDirectories()
		{
			string localDirectory = Path.Combine(Settings.LocalFolderPath, "Maps");
			yield return localDirectory;
			string serverDirectory = FindServerMapDirectory();
			if (serverDirectory != null) yield return serverDirectory;
		}

		/// <summary>
		/// Locates the server's world map folder by walking up from the executable's directory.
		/// </summary>
		private static string FindServerMapDirectory()
		{
			// Starts at the base directory itself, so the nearest matching ancestor wins.
			for (DirectoryInfo directory = new(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
			{
				string path = Path.Combine(directory.FullName, "alloy-server",
					"Common", "Resources", "World", "Data");
				if (Directory.Exists(path)) return path;
			}
			return null;
		}

		private static IEnumerable<string> FindServerMapDirectories()
		{
			string sourceDirectory = FindServerMapDirectory();
			if (sourceDirectory == null) yield break;
			yield return sourceDirectory;

			// Four parents above the data folder is the server folder that holds Common, so build
			// output is looked for in its bin folder under each configuration and framework.
			string rootDirectory = new DirectoryInfo(sourceDirectory).Parent?.Parent?.Parent?.Parent?.FullName;
			string outputDirectory = Path.Combine(rootDirectory!, "bin");
			if (!Directory.Exists(outputDirectory)) yield break;
			foreach (string configuration in Directory.EnumerateDirectories(outputDirectory))
				foreach (string framework in Directory.EnumerateDirectories(configuration))
				{
					string dataDirectory = Path.Combine(framework, "Resources", "World", "Data");
					if (Directory.Exists(dataDirectory)) yield return dataDirectory;
				}
		}

		/// <summary>
		/// Uses the same search order as FindBundledMap, but looks for
		/// Config/&lt;worldName&gt;.json.
		/// </summary>
		private static string FindBundledWorldConfig(string worldName)
		{
			string serverDirectory = FindServerMapDirectory();
			if (serverDirectory != null)
			{
				string serverConfigPath = Path.Combine(serverDirectory, "Config", worldName + ".json");
				if (File.Exists(serverConfigPath)) return serverConfigPath;
			}

			for (DirectoryInfo directory = new(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
			{
				string configPath = Path.Combine(directory.FullName,
					"Resources", "World", "Data", "Config", worldName + ".json");
				if (File.Exists(configPath)) return configPath;
			}
			return null;
		}

		/// <summary>
		/// A record struct, so keys with equal fields are equal and hash alike, which lets the
		/// dictionary merge identical tiles.
		/// </summary>
		private readonly record struct TileKey(ushort Ground, ushort? Object, string Region);

		/// <summary>
		/// The field names are the JSON keys. Newtonsoft writes and reads byte[] as base64.
		/// </summary>
		private sealed class JsonMap
		{
			public byte[] data;
			public int width;
			public int height;
			public JsonLocation[] dict;
		}

		private sealed class JsonLocation
		{
			public string ground;
			public JsonObject[] objs;
			public JsonObject[] regions;
		}

		private sealed class JsonObject
		{
			public string name;
			public string id;
		}

		private sealed class JsonWorldConfig
		{
			/// <summary>
			/// Defaults to empty, so a config without Maps yields null from FindConfiguredWorldMap
			/// instead of throwing.
			/// </summary>
			public string[] Maps = Array.Empty<string>();
		}
	}
}
