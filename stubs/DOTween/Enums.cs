// Stand-in for DOTween's DG.Tweening enums and callback delegate (Ease, LoopType, RotateMode, TweenCallback).
namespace DG.Tweening
{
    // Unset (0) means "the default ease" (OutQuad for tweeners, Linear for sequences).
    public enum Ease
    {
        Unset,
        Linear,
        InSine, OutSine, InOutSine,
        InQuad, OutQuad, InOutQuad,
        OutCubic, InOutCubic,
        InQuart, OutQuart,
        InExpo,
        InCirc,
        OutBack, InOutBack,
        OutBounce
    }

    public enum LoopType { Restart, Yoyo, Incremental }

    // Fast: each axis turns the short way (at most 180 degrees).
    public enum RotateMode { Fast }

    public delegate void TweenCallback();
}
