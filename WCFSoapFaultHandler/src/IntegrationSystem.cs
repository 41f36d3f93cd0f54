namespace Enums
{
    /// <summary>
    /// Source system of a fault; its int value is the @IntegrationSystemId of the lookup.
    /// </summary>
    public enum IntegrationSystem
    {
    }
}
