/*
 * Maps a verified spin receipt to a wheel angle: Begin checks the receipt against the catalog and
 * picks a target at least five turns ahead, Advance eases Rotation toward it over DurationMs, and
 * Finish jumps to the end. Advance returns true when an animated spin ends, or on the first call
 * after Finish.
 */
using System;

namespace RenlaLio.Game.Components.FortuneWheel;

public sealed class FortuneWheelPresentation
{
	public const double DurationMs = 4200;
	public string SpinId { get; private set; } = "";
	public double Rotation { get; private set; }
	public bool IsRolling { get; private set; }
	private double _start, _from, _target;
	private bool _completionPending;

	public void Reset()
	{
		SpinId = "";
		Rotation = 0;
		IsRolling = _completionPending = false;
	}

	public bool Begin(global::Common.Game.FortuneWheelResult? receipt,
		global::Common.Game.FortuneWheelReward[]? rewards, double now, bool animate)
	{
		// A repeated SpinId is refused, so the same receipt never restarts the animation.
		if (receipt is null || !FortuneWheelSession.IsKey(receipt.SpinId)
			|| SpinId == receipt.SpinId || !double.IsFinite(now)
			|| !FortuneWheelSession.ValidCatalog(rewards)
			|| receipt.RewardIndex < 0 || receipt.RewardIndex >= rewards!.Length
			|| rewards[receipt.RewardIndex].ItemType != receipt.ItemType
			|| rewards[receipt.RewardIndex].Quantity != receipt.Quantity) return false;
		SpinId = receipt.SpinId;
		_start = now;
		_from = Normalize(Rotation);
		var final = Normalize(-CenterAngle(rewards, receipt.RewardIndex));
		// Five full turns plus the forward gap to the final angle; from 0 to a final of π this
		// gives 11π, which Normalize folds back to π at the end.
		_target = _from + 5 * Math.Tau + Normalize(final - _from);
		IsRolling = animate;
		_completionPending = false;
		Rotation = animate ? _from : final;
		return true;
	}

	public bool Advance(double now)
	{
		if (_completionPending)
		{
			_completionPending = false;
			return true;
		}
		if (!IsRolling || !double.IsFinite(now)) return false;
		var t = Math.Clamp((now - _start) / DurationMs, 0, 1);
		// Quartic ease-out: at t = 0.5 the wheel has already covered 0.9375 of the distance.
		var eased = 1 - Math.Pow(1 - t, 4);
		Rotation = _from + (_target - _from) * eased;
		if (t < 1) return false;
		Rotation = Normalize(_target);
		IsRolling = false;
		return true;
	}

	public void Finish()
	{
		if (!IsRolling) return;
		Rotation = Normalize(_target);
		IsRolling = false;
		// Makes the next Advance report completion, because the rolling branch no longer runs.
		_completionPending = true;
	}

	public static double CenterAngle(global::Common.Game.FortuneWheelReward[] rewards, int index)
	{
		var before = 0.0;
		var total = 0.0;
		for (var i = 0; i < rewards.Length; i++)
		{
			total += rewards[i].Weight;
			if (i < index) before += rewards[i].Weight;
		}
		// Slice center as a share of the total weight; with eight weights of 1, index 2 lands at
		// 2.5/8 of a turn.
		return Math.Tau * (before + rewards[index].Weight * .5) / total;
	}

	public static double Normalize(double angle) => double.IsFinite(angle)
		? (angle % Math.Tau + Math.Tau) % Math.Tau : 0;
}
