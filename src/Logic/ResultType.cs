namespace PrilaRen.Drivers.Logic
{
    /// <summary>
    /// Output files are named after these; none writes no file.
    /// </summary>
    public enum ResultType
    {
        none,
        response,
        invoice,
        invoicearray,
        data
    }
}
