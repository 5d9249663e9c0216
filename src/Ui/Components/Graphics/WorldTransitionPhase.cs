/*
 * Overlay phases for a world transition, listed as Hidden, Covering, Waiting and Revealing.
 */
using RenlaLio.Screens.Components;
using OpenTK.Mathematics;

namespace RenlaLio.Ui.Components.Graphics;

public enum WorldTransitionPhase
{
    Hidden,
    Covering,
    Waiting,
    Revealing
}
