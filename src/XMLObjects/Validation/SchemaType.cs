namespace XMLObjects.Validation
{
    /// <summary>
    /// The kinds of document the program validates; each has its schema among the embedded resources.
    /// </summary>
    public enum SchemaType
    {
        SchemaInvoice,
        SchemaSBList,
        SchemaDDOC
    }
}
