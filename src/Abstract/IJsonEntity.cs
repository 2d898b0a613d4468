namespace PrilaRen.Drivers.Abstract
{
    /// <summary>
    /// A request body sent to the exchange service as JSON.
    /// </summary>
    public interface IJsonEntity
    {
    }
}
