namespace Hellmets.Services.Interfaces
{
    /// <summary>
    /// The scene overlay that shows the busy state.
    /// </summary>
    public interface IProgressIndicatorView
    {
        void Display(string message);
        void Hide();
    }
}
