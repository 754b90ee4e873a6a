using System;

namespace cyrolor.AllConfig
{
    /// <summary>
    /// A path setting that generators take in their allConfigs list; ConfigGetter copies its public
    /// properties into same-named fields. Cloneable so GH_Config can hand out copies.
    /// </summary>
    public interface IConfigBase : ICloneable
    {
    }
}
