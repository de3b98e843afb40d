namespace PelvaZo.Presentation.Columns
{
    /// <summary>
    /// The name the views and view models ask for; the catalogue and active-column members are
    /// those of ITrackColumnServiceContract.
    /// </summary>
    public interface ITrackColumnService : ITrackColumnServiceContract
    {
    }
}
