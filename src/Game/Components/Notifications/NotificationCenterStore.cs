/*
 * Keeps a JSON-backed history of alerts and whisper messages, capped at 250 and 500 entries. Every
 * method that changes data takes one lock around the in-memory save, edits it, trims to the caps
 * and rewrites the whole file before releasing. Changed is raised outside the lock, and only when
 * something actually changed. Reads return freshly sorted arrays rather than the live lists. The
 * static classifier turns server text into a kind and title for AddNotification.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenlaLio.Game.Components.Notifications;

public sealed class NotificationCenterStore
{
    private const int MaxNotifications = 250;
    private const int MaxWhispers = 500;

    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names, and enums are written by name
    /// rather than number.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly object _gate = new();
    private readonly string _path;
    private NotificationCenterSave _save;

    public event Action Changed;

    /// <summary>
    /// Loads the file, or starts empty on any failure, then fills null lists and trims to the caps.
    /// Nothing is written until the first change.
    /// </summary>
    public NotificationCenterStore(string path)
    {
        _path = path;
        _save = Load(path);
        Normalize();
    }

    /// <summary>
    /// Newest first, as a new array on each call.
    /// </summary>
    public NotificationEntry[] Notifications
    {
        get
        {
            lock (_gate)
                return _save.Notifications.OrderByDescending(entry => entry.Timestamp).ToArray();
        }
    }

    /// <summary>
    /// Oldest first, as a new array on each call.
    /// </summary>
    public WhisperEntry[] Whispers
    {
        get
        {
            lock (_gate)
                return _save.Whispers.OrderBy(entry => entry.Timestamp).ToArray();
        }
    }

    /// <summary>
    /// Outgoing whispers never count, since AddWhisper marks them read. For example, 3 unread
    /// notifications plus 2 unread incoming whispers gives 5.
    /// </summary>
    public int UnreadCount
    {
        get
        {
            lock (_gate)
                return _save.Notifications.Count(entry => !entry.Read) + _save.Whispers.Count(entry => entry.Incoming && !entry.Read);
        }
    }

    /// <summary>
    /// A blank message returns null and adds nothing. A null title becomes "Notification", but a
    /// whitespace title ends up empty after Trim. Timestamps are whole Unix seconds, so entries
    /// added within the same second tie when sorted.
    /// </summary>
    public NotificationEntry AddNotification(NotificationKind kind, string title, string message, string actor = "", string payload = "")
    {
        if (string.IsNullOrWhiteSpace(message))
            return null;

        NotificationEntry entry;
        lock (_gate)
        {
            entry = new NotificationEntry
            {
                Kind = kind,
                Title = title?.Trim() ?? "Notification",
                Message = message.Trim(),
                Actor = actor?.Trim() ?? "",
                Payload = payload?.Trim() ?? "",
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };

            _save.Notifications.Add(entry);
            // Trimming before Save keeps the written file within the cap.
            Trim();
            Save();
        }

        // Raised after the lock is released so handlers run without holding _gate and cannot block
        // other callers.
        Changed?.Invoke();
        return entry;
    }

    /// <summary>
    /// A blank player or message is ignored. Outgoing whispers start read so they never add to
    /// UnreadCount.
    /// </summary>
    public void AddWhisper(string player, string sender, string message, bool incoming)
    {
        if (string.IsNullOrWhiteSpace(player) || string.IsNullOrWhiteSpace(message))
            return;

        lock (_gate)
        {
            _save.Whispers.Add(new WhisperEntry
            {
                Player = player.Trim(),
                Sender = sender?.Trim() ?? "",
                Message = message.Trim(),
                Incoming = incoming,
                Read = !incoming,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });
            Trim();
            Save();
        }

        Changed?.Invoke();
    }

    public void MarkAllNotificationsRead()
    {
        bool changed = false;
        lock (_gate)
        {
            foreach (var entry in _save.Notifications.Where(entry => !entry.Read))
            {
                entry.Read = true;
                changed = true;
            }
            if (changed)
                Save();
        }

        if (changed)
            Changed?.Invoke();
    }

    /// <summary>
    /// ids must not be null, because the HashSet constructor throws on null. Unknown or
    /// already-read ids are ignored.
    /// </summary>
    public void MarkNotificationsRead(string[] ids)
    {
        var selected = new HashSet<string>(ids);
        bool changed = false;
        lock (_gate)
        {
            foreach (var entry in _save.Notifications.Where(entry => !entry.Read && selected.Contains(entry.Id)))
            {
                entry.Read = true;
                changed = true;
            }
            if (changed)
                Save();
        }

        if (changed)
            Changed?.Invoke();
    }

    /// <summary>
    /// The player name is matched ignoring case, the same way ClearConversation matches it.
    /// </summary>
    public void MarkConversationRead(string player)
    {
        if (string.IsNullOrWhiteSpace(player))
            return;

        bool changed = false;
        lock (_gate)
        {
            foreach (var entry in _save.Whispers.Where(entry => entry.Incoming && !entry.Read && string.Equals(entry.Player, player, StringComparison.OrdinalIgnoreCase)))
            {
                entry.Read = true;
                changed = true;
            }
            if (changed)
                Save();
        }

        if (changed)
            Changed?.Invoke();
    }

    /// <summary>
    /// Returns early on an empty list, so no write or event happens.
    /// </summary>
    public void ClearNotifications()
    {
        lock (_gate)
        {
            if (_save.Notifications.Count == 0)
                return;
            _save.Notifications.Clear();
            Save();
        }
        Changed?.Invoke();
    }

    public void RemoveNotification(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return;

        bool changed = false;
        lock (_gate)
        {
            changed = _save.Notifications.RemoveAll(entry => entry.Id == id) > 0;
            if (changed)
                Save();
        }

        if (changed)
            Changed?.Invoke();
    }

    /// <summary>
    /// Resolving also marks the entry read. A missing or already resolved id changes nothing and
    /// fires no event.
    /// </summary>
    public void ResolveNotification(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return;

        bool changed = false;
        lock (_gate)
        {
            var entry = _save.Notifications.FirstOrDefault(value => value.Id == id);
            if (entry is not null && !entry.Resolved)
            {
                entry.Resolved = true;
                entry.Read = true;
                changed = true;
                Save();
            }
        }

        if (changed)
            Changed?.Invoke();
    }

    /// <summary>
    /// Removes both incoming and outgoing whispers for that player, matched ignoring case.
    /// </summary>
    public void ClearConversation(string player)
    {
        if (string.IsNullOrWhiteSpace(player))
            return;

        bool changed = false;
        lock (_gate)
        {
            changed = _save.Whispers.RemoveAll(entry => string.Equals(entry.Player, player, StringComparison.OrdinalIgnoreCase)) > 0;
            if (changed)
                Save();
        }

        if (changed)
            Changed?.Invoke();
    }

    /// <summary>
    /// The checks run in order, so a message starting with "Market sale:" is Market even if it also
    /// mentions a Gift Chest. On false, kind stays Trade and title stays empty, so callers should
    /// check the return value first. For example, "Item sent to your Gift Chest" gives GiftChest.
    /// </summary>
    public static bool TryClassifySystemMessage(string message, out NotificationKind kind, out string title)
    {
        kind = NotificationKind.Trade;
        title = "";
        if (string.IsNullOrWhiteSpace(message))
            return false;

        if (message.StartsWith("Market sale:", StringComparison.OrdinalIgnoreCase))
        {
            kind = NotificationKind.Market;
            title = "Market sale";
            return true;
        }

        if (message.Contains("sent to Gift Chest", StringComparison.OrdinalIgnoreCase)
            || message.Contains("sent to your Gift Chest", StringComparison.OrdinalIgnoreCase))
        {
            kind = NotificationKind.GiftChest;
            title = "Gift Chest delivery";
            return true;
        }

        return false;
    }

    /// <summary>
    /// A missing file, a null deserialize result or any read or parse exception all yield an empty
    /// save. A corrupt file is therefore overwritten on the next Save.
    /// </summary>
    private static NotificationCenterSave Load(string path)
    {
        try
        {
            if (!File.Exists(path))
                return new NotificationCenterSave();
            return JsonSerializer.Deserialize<NotificationCenterSave>(File.ReadAllText(path), JsonOptions) ?? new NotificationCenterSave();
        }
        catch
        {
            return new NotificationCenterSave();
        }
    }

    /// <summary>
    /// Needed because a file holding "whispers": null would otherwise leave a null list that breaks
    /// every later call.
    /// </summary>
    private void Normalize()
    {
        _save.Notifications ??= [];
        _save.Whispers ??= [];
        Trim();
    }

    /// <summary>
    /// Keeps the newest entries by timestamp. Notifications end up newest-first, while whispers are
    /// re-sorted oldest-first. Below the cap, insertion order is left alone. For example, 251
    /// notifications lose only the oldest one.
    /// </summary>
    private void Trim()
    {
        if (_save.Notifications.Count > MaxNotifications)
            _save.Notifications = _save.Notifications.OrderByDescending(entry => entry.Timestamp).Take(MaxNotifications).ToList();
        if (_save.Whispers.Count > MaxWhispers)
            _save.Whispers = _save.Whispers.OrderByDescending(entry => entry.Timestamp).Take(MaxWhispers).OrderBy(entry => entry.Timestamp).ToList();
    }

    /// <summary>
    /// Writes to a uniquely named temp file and then moves it over the target, so an interrupted
    /// write leaves the previous file in place. Any failure is ignored and the in-memory change
    /// stays.
    /// </summary>
    private void Save()
    {
        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            var temp = _path + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(temp, JsonSerializer.Serialize(_save, JsonOptions));
            File.Move(temp, _path, true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Root object written to the file. JSON can set either list to null, which is why Normalize
    /// runs after Load.
    /// </summary>
    private sealed class NotificationCenterSave
    {
        public List<NotificationEntry> Notifications { get; set; } = [];
        public List<WhisperEntry> Whispers { get; set; } = [];
    }
}
