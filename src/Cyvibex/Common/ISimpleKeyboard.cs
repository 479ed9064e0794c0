namespace Cyvibex.Common
{
    /// <summary>An on-screen keyboard of letter buttons, as the word tasks use it.</summary>
    public interface ISimpleKeyboard
    {
    }
}
