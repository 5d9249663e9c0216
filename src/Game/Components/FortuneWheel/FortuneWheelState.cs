/*
 * Holds the single client-wide session and presentation and connects them to the network and to
 * the game loop. Outgoing requests are sent as chat text commands. Replies arrive as prefixed text
 * and go to TryHandleText, which starts the wheel whenever ReceiptVersion moves. Tick handles
 * timeouts, advances the animation and plays the result sound once for each spin.
 */
using System;
using RenlaLio.Game.Objects;
using RenlaLio.Networking;
using RenlaLio.Networking.Packets;
using RenlaLio.Networking.Packets.Outgoing;
using RenlaLio.Data;
using RenlaLio.Utils;

namespace RenlaLio.Game.Components.FortuneWheel;

public static class FortuneWheelState
{
	public static FortuneWheelSession Session { get; } = new();
	public static FortuneWheelPresentation Presentation { get; } = new();
	private static int _receiptVersion;

	public static void RequestStatus()
	{
		Bind();
		Session.RequestStatus(Main.GetTime());
		Send("/fortunestatus");
	}

	public static void Spin()
	{
		Bind();
		if (!IsActiveCatalog(Session.Message?.Rewards)) return;
		// A pending spin reuses its id, so a retry cannot be counted as a second spin.
		var id = Session.HasPending ? Session.PendingRequestId : Guid.NewGuid().ToString("N");
		if (!Session.BeginSpin(Main.GetTime(), id)) return;
		Send("/fortunespin " + Session.PendingDay + " " + Session.PendingRequestId);
	}

	private static void Bind()
	{
		var player = Map.LocalPlayer;
		// Uses the local player's account when it has one, otherwise the stored account data,
		// otherwise 0.
		var id = player is { AccountId: > 0 } ? player.AccountId : GlobalData.Get<AccountData>()?.AccountId ?? 0;
		if (id == Session.AccountId) return;
		Session.Bind(id);
		Presentation.Reset();
		// Syncing the version here stops the old account's receipt from being replayed.
		_receiptVersion = Session.ReceiptVersion;
		_announcedSpin = "";
	}

	public static bool TryHandleText(string? text)
	{
		const string Prefix = "__fortune_wheel__|";
		if (text?.StartsWith(Prefix, StringComparison.Ordinal) != true) return false;
		Bind();
		// Any prefixed text is consumed, even when the payload is rejected.
		if (!Session.ReceiveJson(text[Prefix.Length..], Main.GetTime())) return true;
		if (_receiptVersion != Session.ReceiptVersion && Session.Receipt is not null)
		{
			_receiptVersion = Session.ReceiptVersion;
			Presentation.Begin(Session.Receipt, Session.Message!.Rewards,
				Main.GetTime(), Session.AnimateReceipt);
		}
		return true;
	}

	public static bool IsActiveCatalog(global::Common.Game.FortuneWheelReward[]? rewards)
		=> FortuneWheelSession.ValidCatalog(rewards) && Array.TrueForAll(rewards!,
			reward => ActiveItemPool.IsVisible(reward.ItemType));

	public static void Tick(double now)
	{
		Session.Tick(now);
		if (!Presentation.Advance(now) || Session.Receipt is null
			|| _announcedSpin == Session.Receipt.SpinId) return;
		_announcedSpin = Session.Receipt.SpinId;
		ActionSoundFeedback.PlayFortuneResult(_announcedSpin);
	}

	private static void Send(string text)
	{
		var packet = BasePacket<PlayerText>.CreatePacket();
		packet.Text = text;
		Client.QueuePacket(packet);
	}

	private static string _announcedSpin = "";
}
