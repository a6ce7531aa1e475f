namespace Intel.PVT.Common.Resources
{
    /// <summary>
    /// Names the assembly of the Marketing resources (Marketing.resx): chipset model to marketing
    /// name, read with a ResourceManager.
    /// </summary>
    public class Marketing
    {
    }
}
