namespace Common.Game;

/// <summary>
/// One wheel slice shared by game, portal, or client presentation.
/// </summary>
public sealed record FortuneWheelReward(
    int Index,
    string ItemId,
    ushort ItemType,
    int Quantity,
    int Weight);

/// <summary>
/// Completed spin metadata returned by the game server.
/// </summary>
public sealed record FortuneWheelResult(
    string SpinId,
    string RequestId,
    string UtcDay,
    int RewardIndex,
    ushort ItemType,
    int Quantity);

/// <summary>
/// Packed __fortune_wheel__ message returned via the Text packet.
/// Kind: status, spin, claim.
/// Result: ready, reward, already, gift_claimed, error.
/// </summary>
public sealed class FortuneWheelMessage
{
    public const string Prefix = "__fortune_wheel__|";
    public string Kind { get; set; } = "status";
    public string Result { get; set; } = "ready";
    public int AccountId { get; set; }
    public string UtcDay { get; set; } = "";
    public long ServerNowUtc { get; set; }
    public long ResetAtUtc { get; set; }
    public bool CanSpin { get; set; }
    public FortuneWheelReward[] Rewards { get; set; } = Array.Empty<FortuneWheelReward>();
    public FortuneWheelResult? LastResult { get; set; }
}

/// <summary>
/// One skin row in an account-wide wardrobe status response.
/// Availability is character-independent (class selection happens after
/// Apply when an ascendency skin is chosen).
/// </summary>
public sealed record WardrobeSkin(
    ushort Type,
    string Name,
    ushort ClassType,
    bool Available,
    string Reason,
    bool IsAscendency);

/// <summary>Packed __wardrobe__ response returned via the Text packet.</summary>
public sealed class WardrobeMessage
{
    public const string Prefix = "__wardrobe__|";
    /// <summary>"skins" lists skins; "toggled" confirms the aura toggle;
    /// "status" returns the current applied selection.</summary>
    public string Kind { get; set; } = "status";
    public string Token { get; set; } = "";
    public int AccountId { get; set; }
    /// <summary>Target character (0 when status is answered without an SDK connection).</summary>
    public int CharacterId { get; set; }
    /// <summary>Skins the account owns; populated when a picker is offered and on status/toggled responses.</summary>
    public WardrobeSkin[] Skins { get; set; } = Array.Empty<WardrobeSkin>();
    public ushort ClassType { get; set; }
    /// <summary>Currently applied skin ObjectType (0 = class default).</summary>
    public ushort SkinType { get; set; }
    /// <summary>Aura pathId of the currently applied petskin (buffType); empty when none.</summary>
    public string AuraPathId { get; set; } = "";
    public int Tex1 { get; set; }
    public int Tex2 { get; set; }
    public int AuraColor { get; set; }
    public int AuraStage { get; set; }
    public bool CanApply { get; set; }
    public string Result { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>Pure textual validation/normalization rules shared with the backend.</summary>
public static class WardrobeRules
{
    /// <summary>
    /// Accepts exactly 32 lowercase hex digits; uppercase letters and null both fail, since a null
    /// length never equals 32.
    /// </summary>
    public static bool IsToken(string? value) =>
        value?.Length == 32 && value.ToCharArray().All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Zero means no aura; any other value must carry 0x01 in the top byte, so 0x01FF8800 passes
    /// and a bare 0x00FF8800 does not.
    /// </summary>
    public static bool IsColor(int value) => value == 0 || (value & unchecked((int)0xFF000000)) == 0x01000000;

    public static bool TryColor(string? text, out int value)
    {
        value = 0;
        // "none" in any casing maps to 0, the no-aura value that IsColor accepts.
        if (string.Equals(text, "none", StringComparison.OrdinalIgnoreCase)) return true;
        if (text?.StartsWith('#') == true) text = text[1..];
        // After one optional leading '#', exactly six hex digits are required, so "#FF8800" parses
        // while "F80" or "#FF880011" fail.
        if (text?.Length != 6 || !int.TryParse(text, System.Globalization.NumberStyles.AllowHexSpecifier,
            System.Globalization.CultureInfo.InvariantCulture, out var rgb)) return false;
        // Tags the RGB with the 0x01 top byte IsColor expects: "FF8800" becomes 0x01FF8800.
        value = 0x01000000 | rgb;
        return true;
    }

    /// <summary>
    /// Browser choices enter only after Authentication has already
    /// revalidated access, ownership and capacity during Apply. Apply always
    /// resets the account-wide aura to none.
    /// </summary>
    public static string WithChoice(string? json, string operationId, int? auraColor = null)
    {
        // Throws before the JSON is touched, so bad input leaves the stored progress unchanged.
        if (!IsToken(operationId)) throw new ArgumentException("Invalid wardrobe operation.", nameof(operationId));
        if (auraColor is { } programmaticColor && !IsColor(programmaticColor)) throw new ArgumentException("Invalid aura color.", nameof(auraColor));
        // Blank input starts a fresh object; JSON that is not an object throws FormatException,
        // and unrelated keys in an object are kept.
        var root = string.IsNullOrWhiteSpace(json) ? new System.Text.Json.Nodes.JsonObject() :
            System.Text.Json.Nodes.JsonNode.Parse(json) as System.Text.Json.Nodes.JsonObject ?? throw new FormatException("Lifetime progress must be an object.");
        root[nameof(LifetimeProgress.WardrobeChosen)] = true;
        root[nameof(LifetimeProgress.WardrobeOperationId)] = operationId;
        // Always written as zero, even when a valid auraColor was passed in.
        root[nameof(LifetimeProgress.AuraColor)] = 0;
        return root.ToJsonString();
    }

    public static int ReadAuraColor(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return 0;
        // Parses only so malformed JSON throws; the result is always 0 otherwise.
        System.Text.Json.Nodes.JsonNode.Parse(json);
        return 0;
    }

    /// <summary>
    /// Blank JSON never matches; a stored id that is not a JSON string makes GetValue throw rather
    /// than return false.
    /// </summary>
    public static bool HasOperation(string? json, string operationId) =>
        !string.IsNullOrWhiteSpace(json) && System.Text.Json.Nodes.JsonNode.Parse(json)?[nameof(LifetimeProgress.WardrobeOperationId)]?.GetValue<string>() == operationId;
}
