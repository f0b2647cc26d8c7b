namespace Hellmets.Services.Interfaces
{
    /// <summary>
    /// Busy overlay; nested Show and Hide calls are counted.
    /// </summary>
    public interface IProgressIndicator
    {
        void SetView(IProgressIndicatorView view);
        void Show(string message = null);
        void SetMessage(string message);
        void Hide();
    }
}
