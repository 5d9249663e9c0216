/*
 * Tracks the fortune wheel state for one account. Status requests and spins set Busy until Receive
 * accepts a server message that passes every check, or until Tick times out after 10 s. A spin's
 * request id and UTC day stay pending across retries and are cleared only when a result arrives,
 * the day changes, or the server answers stale or invalid. Version increments on every state
 * change, and ReceiptVersion increments only when a new receipt replaces the old one, so callers
 * can poll for changes.
 */
using System;
using System.Linq;
using System.Text.Json;
using Common.Game;

namespace RenlaLio.Game.Components.FortuneWheel;

public sealed class FortuneWheelSession
{
	private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
	public int AccountId { get; private set; }
	public FortuneWheelMessage? Message { get; private set; }
	public FortuneWheelResult? Receipt { get; private set; }
	public bool Busy { get; private set; }
	public bool Fresh { get; private set; }
	/// <summary>
	/// Request id and day of the spin awaiting a result; an empty id means no spin is pending.
	/// </summary>
	public string PendingRequestId { get; private set; } = "";
	public string PendingDay { get; private set; } = "";
	public string Error { get; private set; } = "";
	public bool AnimateReceipt { get; private set; }
	public int Version { get; private set; }
	public int ReceiptVersion { get; private set; }
	private double _requestedAt, _receivedAt;
	private long _serverNow;

	public bool HasPending => PendingRequestId.Length != 0;
	public bool CanSpin => !Busy && Fresh && Message?.CanSpin == true
		&& ValidCatalog(Message.Rewards) && !HasPending;

	public void Bind(int accountId)
	{
		if (AccountId == accountId) return;
		AccountId = accountId;
		Message = null;
		Receipt = null;
		PendingRequestId = PendingDay = Error = "";
		Fresh = AnimateReceipt = Busy = false;
		_serverNow = 0;
		Version++;
		ReceiptVersion++;
	}

	public void RequestStatus(double now)
	{
		Busy = true;
		Fresh = false;
		Error = "";
		_requestedAt = SafeTime(now);
		Version++;
	}

	public bool BeginSpin(double now, string requestId)
	{
		// A pending spin may be resent even when CanSpin is false, for example after a "full"
		// reply, so the retry reuses the same id.
		if ((!CanSpin && !HasPending) || Busy || AccountId <= 0 || !IsKey(requestId)) return false;
		if (!HasPending)
		{
			if (!IsDay(Message?.UtcDay)) return false;
			PendingRequestId = requestId;
			PendingDay = Message!.UtcDay;
		}
		Busy = true;
		Error = "";
		_requestedAt = SafeTime(now);
		Version++;
		return true;
	}

	public bool Receive(FortuneWheelMessage? message, double now)
	{
		// Messages for another account, with a server clock older than the last one seen, with a
		// reset time that is not in the future, or with a bad catalog are dropped without changing
		// any state.
		if (message is null || AccountId <= 0 || message.AccountId != AccountId
			|| !IsDay(message.UtcDay) || message.ServerNowUtc <= 0
			|| message.ServerNowUtc < _serverNow
			|| message.ResetAtUtc <= message.ServerNowUtc
			|| !ValidCatalog(message.Rewards)
			|| message.Kind is not ("status" or "result" or "error")) return false;
		// An attached result must belong to the same day and match the catalog slot it names.
		if (message.LastResult is { } valid && (!IsKey(valid.SpinId) || !IsKey(valid.RequestId)
			|| !IsDay(valid.UtcDay) || valid.UtcDay != message.UtcDay
			|| valid.RewardIndex < 0 || valid.RewardIndex >= message.Rewards.Length
			|| valid.ItemType != message.Rewards[valid.RewardIndex].ItemType
			|| valid.Quantity != message.Rewards[valid.RewardIndex].Quantity)) return false;
		// Captured before the day check below clears the pending spin; only a spin requested on
		// this day may animate its result.
		var sameDayPending = HasPending && PendingDay == message.UtcDay;
		if (HasPending && PendingDay != message.UtcDay)
			PendingDay = PendingRequestId = "";
		Message = message;
		_serverNow = message.ServerNowUtc;
		_receivedAt = SafeTime(now);
		Busy = false;
		Fresh = true;
		Error = message.Result switch
		{
			"full" => "Your Gift Chest is full. Make room, then retry this same spin.",
			"stale" => "The UTC day changed. Check today's free spin before trying again.",
			"invalid" => "The spin request was rejected. Refresh your status.",
			"unavailable" => "The wheel is temporarily unavailable. Check status to retry.",
			_ => "",
		};
		AnimateReceipt = false;
		if (message.LastResult is { } result)
		{
			if (Receipt?.SpinId != result.SpinId)
			{
				Receipt = result;
				ReceiptVersion++;
				// Only a fresh result for this session's own same-day request animates; receipts
				// seen through status replies just snap into place.
				AnimateReceipt = sameDayPending && message.Kind == "result";
			}
			PendingDay = PendingRequestId = "";
		}
		else if (message.Result is "stale" or "invalid")
			PendingDay = PendingRequestId = "";
		Version++;
		return true;
	}

	public bool ReceiveJson(string payload, double now)
	{
		try { return Receive(JsonSerializer.Deserialize<FortuneWheelMessage>(payload, Json), now); }
		catch (JsonException)
		{
			InvalidReply();
			return false;
		}
	}

	public void Tick(double now)
	{
		// Requests unanswered for 10000 ms are abandoned and the data is marked stale.
		if (!Busy || !double.IsFinite(now) || now - _requestedAt < 10000) return;
		Busy = Fresh = false;
		Error = "No reply yet. Check status or retry the same spin safely.";
		Version++;
	}

	public long RemainingMs(double now)
	{
		if (Message is null) return 0;
		var offset = double.IsFinite(now) ? Math.Max(0, now - _receivedAt) : 0;
		// Reset time minus server time, minus local time since receipt, clamped to one day; 60000
		// ms left with 15000 ms elapsed gives 45000.
		return (long)Math.Clamp(Message.ResetAtUtc - Message.ServerNowUtc - offset, 0, 86400000);
	}

	public void InvalidReply()
	{
		Busy = Fresh = false;
		Error = "The wheel response could not be verified. Check status.";
		Version++;
	}

	public static bool ValidCatalog(FortuneWheelReward?[]? rewards)
	{
		// A catalog needs exactly eight non-null rewards, each at its own index, with quantity 1
		// and a weight in (0, 1000000].
		if (rewards is null || rewards.Length != 8) return false;
		for (var i = 0; i < rewards.Length; i++)
		{
			var reward = rewards[i];
			if (reward is null || reward.Index != i || reward.ItemType == 0
				|| string.IsNullOrWhiteSpace(reward.ItemId) || reward.Quantity != 1
				|| reward.Weight is <= 0 or > 1000000) return false;
		}
		return true;
	}

	/// <summary>
	/// Exactly 32 lowercase hex digits, the form that Guid.ToString("N") produces.
	/// </summary>
	public static bool IsKey(string? value) => value is { Length: 32 }
		&& value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

	private static bool IsDay(string? day) => DateTime.TryParseExact(day, "yyyy-MM-dd",
		System.Globalization.CultureInfo.InvariantCulture,
		System.Globalization.DateTimeStyles.None, out _);

	private static double SafeTime(double value) => double.IsFinite(value) && value >= 0 ? value : 0;
}
