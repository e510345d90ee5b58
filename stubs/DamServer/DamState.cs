// Stand-in for the Brivenia DAM server: its state in memory (seeded from dam-seed.json) and the searches and changes on it.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DamServer;

public sealed class DamUser { public string Username { get; set; } = ""; public string Password { get; set; } = ""; }

public sealed class Metafield
{
    public int MetafieldId { get; set; }
    public Guid Guid { get; set; }
    public string JsonId { get; set; } = "";
    public string Type { get; set; } = "String";
    public bool Localized { get; set; }
    public int GroupId { get; set; }
    /// <summary>Label id by language id.</summary>
    public Dictionary<int, int> Labels { get; set; } = new();
}

public sealed class Folder { public int Id { get; set; } public int? ParentId { get; set; } public Dictionary<int, string> Labels { get; set; } = new(); }

public sealed class Asset
{
    public int AssetId { get; set; }
    public int AssetType { get; set; }
    public string FileName { get; set; } = "";
    public string ImportedBy { get; set; } = "";
    public DateTime ImportDate { get; set; }
    public DateTime LastChangeDate { get; set; }
    public DateTime LastPublished { get; set; }
    public long FileSize { get; set; }
    public int ImageWidth { get; set; }
    public int ImageHeight { get; set; }
    public int ParentAssetId { get; set; }
    public List<int> ChannelFolders { get; set; } = new();
    public string Security { get; set; } = "open";
    public Dictionary<string, JsonNode?> Values { get; set; } = new();
    public byte[]? Content { get; set; }
}

public sealed class Endpoint
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public List<int> Subscriptions { get; set; } = new();
    public Dictionary<string, string> HeaderOptions { get; set; } = new();
}

public sealed class DamSeed
{
    public List<DamUser> Users { get; set; } = new();
    public int DefaultLanguageId { get; set; }
    public List<JsonObject> Languages { get; set; } = new();
    public JsonObject SystemConfig { get; set; } = new();
    public List<Metafield> Metafields { get; set; } = new();
    /// <summary>The metafield groups, as the editor metadata answers them (groupId, name, sortIndex).</summary>
    public List<JsonObject> MetafieldGroups { get; set; } = new();
    public List<Folder> Folders { get; set; } = new();
    public List<JsonObject> MediaFormats { get; set; } = new();
    public Dictionary<string, List<JsonObject>> SortFields { get; set; } = new();
    public Dictionary<string, JsonArray> SecurityProfiles { get; set; } = new();
    public List<Asset> Assets { get; set; } = new();
}

/// <summary>The DAM's state; callers lock it around each use.</summary>
public sealed class DamState
{
    /// <summary>Webhook subscription id of "asset deleted" (the notification's ChangeType).</summary>
    public const int AssetDeleted = 1;

    public DamState(DamSeed seed, string version)
    {
        Seed = seed;
        Version = version;
        nextAssetId = seed.Assets.Count == 0 ? 1001 : seed.Assets.Max(a => a.AssetId) + 1;
    }

    private int nextAssetId;
    public DamSeed Seed { get; }
    public string Version { get; }
    public Dictionary<string, string> AccessKeys { get; } = new();
    public List<Endpoint> Endpoints { get; } = new();
    private JsonObject Config => Seed.SystemConfig;
    private int ConfigInt(string key) => Config[key]?.GetValue<int>() ?? 0;

    public int Language(string? id) => int.TryParse(id, out var l) && Seed.Languages.Any(x => x["LanguageId"]!.GetValue<int>() == l) ? l : Seed.DefaultLanguageId;
    public Asset? FindAsset(int id) => Seed.Assets.FirstOrDefault(a => a.AssetId == id);
    public Metafield? Field(string jsonId) => Seed.Metafields.FirstOrDefault(f => f.JsonId == jsonId);
    public Metafield FolderField => Seed.Metafields.First(f => f.MetafieldId == ConfigInt("PortalMenuMetafieldId"));

    public (Metafield field, int language)? FieldByLabel(int labelId) =>
        Seed.Metafields.SelectMany(f => f.Labels.Where(l => l.Value == labelId).Select(l => ((Metafield, int)?)(f, l.Key))).FirstOrDefault();

    public JsonNode? Value(Asset a, Metafield f, int language) =>
        f.Localized ? a.Values.GetValueOrDefault($"{f.MetafieldId}:{language}") ?? a.Values.GetValueOrDefault($"{f.MetafieldId}:{Seed.DefaultLanguageId}")
                    : a.Values.GetValueOrDefault(f.MetafieldId.ToString());

    public void SetValue(Asset a, Metafield f, int language, JsonNode? value)
    {
        a.Values[f.Localized ? $"{f.MetafieldId}:{language}" : f.MetafieldId.ToString()] = value;
        a.LastChangeDate = DateTime.UtcNow;
    }

    public string Title(Asset a, int language) =>
        (Field("name") is { } f ? Value(a, f, language)?.GetValue<string>() : null) ?? Path.GetFileNameWithoutExtension(a.FileName);

    public List<int> Folders(Asset a) => Ints(Value(a, FolderField, Seed.DefaultLanguageId));

    public static List<int> Ints(JsonNode? node) => node is JsonArray array ? array.Select(n => n!.GetValue<int>()).ToList() : new List<int>();

    private static IEnumerable<string> Texts(JsonNode? node) => node switch
    {
        null => Array.Empty<string>(),
        JsonArray array => array.Select(n => n?.ToString() ?? ""),
        _ => new[] { node.ToString() }
    };

    private static DateTime Utc(DateTime d) => d.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : d.ToUniversalTime();

    /// <summary>URL of one of the asset's files, in the dmm3bwsv3/ form the connector reads back.</summary>
    public static string FileUrl(string baseUrl, string key, int assetId, int format, int assetType, bool download, string extension) =>
        $"{baseUrl}dmm3bwsv3/{assetId}_{format}_10010_{assetType}_{(download ? 44 : 11)}_0_{key}_{download}{extension}";

    public JsonObject AssetJson(Asset a, int language, string baseUrl, string key)
    {
        var json = new JsonObject();
        foreach (var field in Seed.Metafields)
            if (Value(a, field, language) is { } value) json[field.JsonId] = value.DeepClone();
        var title = Title(a, language);
        json["ItemId"] = a.AssetId; json["AssetId"] = a.AssetId; json["AssetType"] = a.AssetType; json["Name"] = title; json["name"] = title;
        json["ImportedBy"] = a.ImportedBy; json["ImportDate"] = a.ImportDate; json["LastPublished"] = a.LastPublished;
        json["ParentAssetId"] = a.ParentAssetId; json["Folders"] = new JsonArray(Folders(a).Select(i => (JsonNode)i).ToArray());
        json["FileSize"] = a.FileSize; json["ImageWidth"] = a.ImageWidth; json["ImageHeight"] = a.ImageHeight;
        json["DownloadSource"] = FileUrl(baseUrl, key, a.AssetId, 0, a.AssetType, true, Path.GetExtension(a.FileName));
        foreach (var (property, formatId) in new[] { ("Thumb", ConfigInt("ThumbFormatId")), ("ImagePreview", ConfigInt("PreviewFormatId")) })
            if (Seed.MediaFormats.FirstOrDefault(f => f["MediaFormatId"]!.GetValue<int>() == formatId) is { } format && FormatFits(format, a.AssetType))
                json[property] = FileUrl(baseUrl, key, a.AssetId, formatId, a.AssetType, false, "." + format["FormatTypeName"]);
        json["Security"] = Seed.SecurityProfiles.GetValueOrDefault(a.Security)?.DeepClone() ?? new JsonArray();
        return json;
    }

    public static bool FormatFits(JsonObject format, int assetType) => Ints(format["AssetTypeIds"]).Contains(assetType);

    public JsonObject LanguageConfig(int language)
    {
        var config = new JsonObject
        {
            ["LanguageId"] = language,
            ["DefaultLanguage"] = Seed.Languages.First(l => l["LanguageId"]!.GetValue<int>() == Seed.DefaultLanguageId)["LanguageShort"]!.GetValue<string>(),
            ["Languages"] = new JsonArray(Seed.Languages.Select(l => l.DeepClone()).ToArray()),
            ["PortalMenu"] = new JsonObject { ["MetafieldLabelId"] = FolderField.Labels.GetValueOrDefault(language) }
        };
        foreach (var key in new[] { "MainSearchFolderId", "UploadName", "CropNameMetafieldId", "SortType", "EditorQualities", "EpiServerUserGroups", "Crops" })
            config[key] = Config[key]?.DeepClone();
        return config;
    }

    public JsonObject TreeNodes(int labelId)
    {
        if (FieldByLabel(labelId) is not { } f || f.field.Type != "Tree")
            return new JsonObject { ["items"] = new JsonArray(), ["errorMessage"] = $"No tree metafield has label {labelId}.", ["hasError"] = true };
        var items = Seed.Folders.Select(folder => (JsonNode)new JsonObject
        {
            ["label"] = folder.Labels.GetValueOrDefault(f.language) ?? folder.Labels.GetValueOrDefault(Seed.DefaultLanguageId),
            ["id"] = folder.Id,
            ["parentId"] = folder.ParentId
        }).ToArray();
        return new JsonObject { ["items"] = new JsonArray(items), ["hasError"] = false };
    }

    public JsonArray MetaFields() => new(Seed.Metafields.SelectMany(f => f.Labels.Select(l => (JsonNode)new JsonObject
    {
        ["MetafieldId"] = f.MetafieldId, ["LabelId"] = l.Value, ["LanguageId"] = l.Key, ["Guid"] = f.Guid, ["Type"] = f.Type, ["GroupId"] = f.GroupId
    })).ToArray());

    /// <summary>The editor metadata of the asked items and fields (by id or guid) in the asked languages: their groups, values and definitions.</summary>
    public JsonObject EditorMetadata(JsonObject request)
    {
        List<string> Asked(string name) => (request[name] as JsonArray ?? new JsonArray()).Select(n => n!.ToString()).ToList();
        List<string> ids = Asked("fieldItemIds"), guids = Asked("fieldItemGuids");
        var fields = Seed.Metafields.Where(f => ids.Contains(f.MetafieldId.ToString()) || guids.Any(g => Guid.TryParse(g, out var guid) && guid == f.Guid)).ToList();
        var languages = Asked("languages").Select(int.Parse).ToList();
        var labels = fields.SelectMany(f => languages.Where(f.Labels.ContainsKey).Select(language => (field: f, language, labelId: f.Labels[language]))).ToList();
        var assets = Asked("ItemIds").Select(id => int.TryParse(id, out var assetId) ? FindAsset(assetId) : null).OfType<Asset>();
        return new JsonObject
        {
            ["metaGroups"] = new JsonArray(Seed.MetafieldGroups.Where(g => fields.Any(f => f.GroupId == (int)g["groupId"]!)).Select(g => g.DeepClone()).ToArray()),
            ["MetafieldValues"] = new JsonArray(assets.SelectMany(a => labels.Select(l => (l.labelId, value: Value(a, l.field, l.language))).Where(v => v.value != null).Select(v => (JsonNode)new JsonObject
            {
                ["value"] = v.value!.ToString(), ["itemId"] = a.AssetId, ["labelId"] = v.labelId
            })).ToArray()),
            ["MetafieldDefs"] = new JsonArray(labels.Select(l => (JsonNode)new JsonObject
            {
                ["metafieldId"] = l.field.MetafieldId, ["labelId"] = l.labelId, ["languageId"] = l.language, ["label"] = l.field.JsonId,
                ["groupId"] = l.field.GroupId, ["guid"] = l.field.Guid.ToString()
            }).ToArray())
        };
    }

    /// <summary>Answers a named search: all matching rows (before paging), or null for an unknown search.</summary>
    public List<JsonNode>? Search(string name, Dictionary<string, List<string>> p, string baseUrl, string key)
    {
        string? One(string k) => p.TryGetValue(k, out var v) && v.Count > 0 ? v[0] : null;
        List<int> IntsOf(string k) => p.TryGetValue(k, out var v) ? v.SelectMany(x => x.Split(',')).Select(x => int.TryParse(x, out var i) ? i : int.MinValue).ToList() : new List<int>();
        int IntOf(string k) => IntsOf(k).DefaultIfEmpty(int.MinValue).First();
        var language = Language(One("language"));
        IEnumerable<Asset> assets = Seed.Assets;
        List<JsonNode> Rows(IEnumerable<Asset> list) => list.Select(a => (JsonNode)AssetJson(a, language, baseUrl, key)).ToList();
        switch (name)
        {
            case "GetEpiserverAssets":
                if (IntsOf("sAssetId") is { Count: > 0 } ids) assets = assets.Where(a => ids.Contains(a.AssetId));
                if (p.ContainsKey("sChannelFolderId")) assets = assets.Where(a => a.ChannelFolders.Contains(IntOf("sChannelFolderId")));
                if (IntsOf("sMenu") is { Count: > 0 } menu) assets = assets.Where(a => Folders(a).Intersect(menu).Any());
                if (IntsOf("sAssetType") is { Count: > 0 } types && !types.Contains(-1)) assets = assets.Where(a => types.Contains(a.AssetType));
                if (p.ContainsKey("sPrevref")) assets = assets.Where(a => a.ParentAssetId == IntOf("sPrevref"));
                if (p.TryGetValue("CropName", out var crops))
                    assets = assets.Where(a => Field("Crop_name") is { } f && Value(a, f, language)?.ToString() is { } c && crops.Contains(c, StringComparer.OrdinalIgnoreCase));
                if (One("freetext") is { Length: > 0 } text)
                {
                    var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    assets = assets.Where(a =>
                    {
                        var haystack = string.Join(" ", Seed.Metafields.SelectMany(f => Texts(Value(a, f, language))).Append(a.FileName));
                        return words.All(w => haystack.Contains(w, StringComparison.OrdinalIgnoreCase));
                    });
                }
                foreach (var filter in p.Where(kv => Seed.Metafields.Any(f => f.JsonId.Equals(kv.Key, StringComparison.OrdinalIgnoreCase))))
                {
                    var field = Seed.Metafields.First(f => f.JsonId.Equals(filter.Key, StringComparison.OrdinalIgnoreCase));
                    var wanted = filter.Value.SelectMany(v => v.Split(',')).Select(v => v.Trim()).ToList();
                    assets = assets.Where(a => Texts(Value(a, field, language)).Any(t => wanted.Any(w => t.Contains(w, StringComparison.OrdinalIgnoreCase))));
                }
                return Rows(Sort(assets, p, language));
            case "GetModifiedAssets":
                var range = p["lastChangeDate"];
                var from = DateTime.Parse(range[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                var to = DateTime.Parse(range[1], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                return Rows(assets.Where(a => Utc(a.LastChangeDate) >= from && Utc(a.LastChangeDate) <= to).OrderBy(a => a.LastChangeDate));
            case "GetAssetsInChannelFolder":
            case "GetAssetsInChannelFolderAndMenu":
                assets = assets.Where(a => a.ChannelFolders.Contains(IntOf("channelFolderId")));
                if (name.EndsWith("Menu"))
                {
                    var tree = Seed.Metafields.First(f => f.MetafieldId == IntOf("metafieldId"));
                    var menuId = IntOf("menuId");
                    assets = assets.Where(a => Ints(Value(a, tree, language)).Contains(menuId));
                }
                return Rows(assets.OrderBy(a => a.AssetId));
            case "GetSiblings":
                return Rows(assets.Where(a => a.ChannelFolders.Contains(IntOf("sLayoutFolderId")) && a.ParentAssetId == IntOf("sParentAssetId")).OrderBy(a => a.AssetId));
            case "GetMediaFormat":
                var formatIds = IntsOf("mediaFormatId");
                return Seed.MediaFormats.Where(f => p.ContainsKey("allMediaFormatIds") || formatIds.Contains(f["MediaFormatId"]!.GetValue<int>()))
                    .Select(f => f.DeepClone()).ToList();
            case "BriveNia_System_Configs":
                return new List<JsonNode> { LanguageConfig(language) };
            default:
                return null;
        }
    }

    private IEnumerable<Asset> Sort(IEnumerable<Asset> assets, Dictionary<string, List<string>> p, int language)
    {
        foreach (var sort in Seed.SortFields.GetValueOrDefault("GetEpiserverAssets") ?? new List<JsonObject>())
        {
            Func<Asset, IComparable> key = sort["fieldName"]!.GetValue<string>() switch
            {
                "Name" => a => Title(a, language),
                "ImportDate" => a => a.ImportDate,
                "FileSize" => a => a.FileSize,
                _ => a => a.AssetId
            };
            if (p.GetValueOrDefault(sort["ascendingId"]!.GetValue<string>())?.Contains("1") == true) return assets.OrderBy(key).ThenBy(a => a.AssetId);
            if (p.GetValueOrDefault(sort["descendingId"]!.GetValue<string>())?.Contains("1") == true) return assets.OrderByDescending(key).ThenBy(a => a.AssetId);
        }
        return assets.OrderBy(a => a.AssetId);
    }

    public static int TypeOfFile(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" or ".png" or ".gif" or ".webp" or ".svg" or ".tif" or ".tiff" or ".bmp" => 4,
        ".mp4" or ".mov" or ".webm" or ".avi" => 1,
        ".mp3" or ".wav" or ".ogg" => 2,
        ".ppt" or ".pptx" => 5,
        ".htm" or ".html" => 6,
        ".doc" or ".docx" => 8,
        ".xls" or ".xlsx" => 9,
        ".zip" => 11,
        ".pdf" => 14,
        _ => 7
    };

    public Asset Upload(string fileName, string importedBy, byte[] content)
    {
        var (width, height) = DamFiles.ImageSize(content);
        var asset = new Asset
        {
            AssetId = nextAssetId++, AssetType = TypeOfFile(fileName), FileName = fileName, ImportedBy = importedBy,
            ImportDate = DateTime.UtcNow, LastChangeDate = DateTime.UtcNow, LastPublished = DateTime.UtcNow, FileSize = content.Length,
            ImageWidth = width, ImageHeight = height, ChannelFolders = { ConfigInt("MainSearchFolderId") }, Content = content
        };
        if (Field("name") is { } title) SetValue(asset, title, Seed.DefaultLanguageId, Path.GetFileNameWithoutExtension(fileName));
        Seed.Assets.Add(asset);
        return asset;
    }

    /// <summary>Crops the source image (area given on a preview of the given size) into a new sibling asset or over the target; its id, 0 when refused.</summary>
    public int Crop(Func<string, int> q)
    {
        var source = FindAsset(q("sourceAssetId"));
        if (source == null || source.AssetType != 4) return 0;
        int previewWidth = q("cropPreviewWidth"), previewHeight = q("cropPreviewHeight"), x = q("cropX"), y = q("cropY"), width = q("cropWidth"), height = q("cropHeight");
        if (previewWidth <= 0 || previewHeight <= 0 || width <= 0 || height <= 0 || x < 0 || y < 0 || x + width > previewWidth || y + height > previewHeight)
            return 0;
        var target = q("targetAssetId") is var targetId and > 0 ? FindAsset(targetId) : null;
        if (q("targetAssetId") > 0 && (target == null || (target.ParentAssetId != source.AssetId && target.AssetId != source.AssetId)))
            return 0;
        if (target == null)
        {
            target = new Asset
            {
                AssetId = nextAssetId++, AssetType = 4, ParentAssetId = source.AssetId, ImportedBy = source.ImportedBy, ImportDate = DateTime.UtcNow,
                LastPublished = DateTime.UtcNow, ChannelFolders = source.ChannelFolders.ToList(), Security = source.Security, Content = source.Content,
                Values = source.Values.Where(v => !v.Key.StartsWith(ConfigInt("CropNameMetafieldId") + "")).ToDictionary(v => v.Key, v => v.Value?.DeepClone())
            };
            target.FileName = Path.GetFileNameWithoutExtension(source.FileName) + "-" + target.AssetId + Path.GetExtension(source.FileName);
            Seed.Assets.Add(target);
        }
        var sourceWidth = source.ImageWidth > 0 ? source.ImageWidth : previewWidth;
        var sourceHeight = source.ImageHeight > 0 ? source.ImageHeight : previewHeight;
        target.ImageWidth = (int)Math.Round(width * (double)sourceWidth / previewWidth);
        target.ImageHeight = (int)Math.Round(height * (double)sourceHeight / previewHeight);
        target.FileSize = Math.Max(1, source.FileSize * target.ImageWidth * target.ImageHeight / Math.Max(1, (long)sourceWidth * sourceHeight));
        target.LastChangeDate = DateTime.UtcNow;
        return target.AssetId;
    }

    /// <summary>Checks the metadata updates (all or none apply) and applies them; the errors found otherwise.</summary>
    public List<string> ApplyMetadata(JsonArray updates)
    {
        var errors = new List<string>();
        var changes = new List<(Asset asset, Metafield field, int language, JsonNode? value)>();
        foreach (var update in updates.OfType<JsonObject>())
        {
            var kind = update["UpdateType"]?.ToString();
            if (FieldByLabel(update["MetaFieldLabelId"]?.GetValue<int>() ?? 0) is not { } found)
            {
                errors.Add($"Unknown metafield label {update["MetaFieldLabelId"]}.");
                continue;
            }
            var fits = (kind, found.field.Type) switch
            {
                ("String", "String" or "Note") or ("Bit", "Boolean") or ("DateTime", "DateTime") or ("EditMultiComboValue", "MultiSelection") or ("Tree", "Tree") => true,
                _ => false
            };
            if (!fits)
            {
                errors.Add($"A {kind} update does not fit metafield {found.field.MetafieldId} of type {found.field.Type}.");
                continue;
            }
            JsonNode? value = kind switch
            {
                "EditMultiComboValue" => update["ComboValues"]?.DeepClone() ?? new JsonArray(),
                "Tree" => new JsonArray((update["TreeValues"] as JsonArray ?? new JsonArray()).Select(n => (JsonNode?)n?["TreeNodeId"]?.GetValue<int>()).ToArray()),
                _ => update["Value"]?.DeepClone()
            };
            if (found.field.Type == "Tree" && Ints(value).FirstOrDefault(id => Seed.Folders.All(f => f.Id != id)) is var missing and not 0)
                errors.Add($"Folder {missing} does not exist.");
            foreach (var itemId in Ints(update["TargetItemIds"]))
            {
                if (FindAsset(itemId) is { } asset) changes.Add((asset, found.field, found.language, value));
                else errors.Add($"Item {itemId} does not exist.");
            }
        }
        if (errors.Count == 0)
            foreach (var (asset, field, language, value) in changes) SetValue(asset, field, language, value?.DeepClone());
        return errors;
    }

    /// <summary>Applies a batch of updates of assets' folder tree metafield (id lists by label id); one result per item.</summary>
    public JsonArray? ApplyBatch(JsonObject batch, out string? error)
    {
        error = null;
        var results = new JsonArray();
        foreach (var part in batch["Parts"]!.AsArray().OfType<JsonObject>())
        {
            var values = new List<(Metafield field, JsonArray value)>();
            foreach (var value in part["Values"]!.AsArray().OfType<JsonObject>())
            {
                var ids = Ints(value["Values"]);
                if (FieldByLabel(value["Properties"]?["LabelId"]?.GetValue<int>() ?? 0) is not { } f || f.field.Type != "Tree")
                {
                    error = "Only values of a tree metafield (by label id) are supported.";
                    return null;
                }
                if (ids.FirstOrDefault(id => Seed.Folders.All(x => x.Id != id)) is var missing and not 0)
                {
                    error = $"Folder {missing} does not exist.";
                    return null;
                }
                values.Add((f.field, new JsonArray(ids.Select(i => (JsonNode)i).ToArray())));
            }
            foreach (var itemId in Ints(part["ItemIds"]))
            {
                var asset = FindAsset(itemId);
                if (asset != null) values.ForEach(v => SetValue(asset, v.field, Seed.DefaultLanguageId, v.value.DeepClone()));
                results.Add(new JsonObject { ["ItemId"] = itemId, ["Success"] = asset != null });
            }
        }
        return results;
    }

    public static JsonObject EndpointJson(Endpoint e) => new()
    {
        ["name"] = e.Name, ["endpointUrl"] = e.Url, ["subscriptions"] = new JsonArray(e.Subscriptions.Select(s => (JsonNode)s).ToArray())
    };

    public static DamSeed Load(string path) =>
        JsonSerializer.Deserialize<DamSeed>(File.ReadAllText(path), new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip })
        ?? throw new InvalidDataException("Empty seed file " + path);
}
