/*
 * Copies config values onto a target object by reflection, and holds path settings with their
 * defaults. ApplyConfigs reads each requested name as a public property of each config and writes
 * it to a same-named instance field of the target. PathConfig takes its starting values from
 * DefaultPathConfig's static properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace cyrolor.AllConfig
{
    /// <summary>
    /// Reflection helpers that copy config property values into same-named fields of a target.
    /// </summary>
    public static class ConfigGetter
    {
        /// <summary>
        /// Configs are applied in list order, so when two configs both have a name, the later one's
        /// value wins.
        /// </summary>
        public static void ApplyConfigs(object target, List<IConfigBase> configs, List<string> configNames)
        {
            Type targetType = target.GetType();

            foreach (IConfigBase config in configs)
            {
                Type configType = config.GetType();

                foreach (string propName in configNames)
                {
                    // GetProperty finds only public properties, and a name a config lacks is
                    // skipped, so one name list can serve several config types.
                    PropertyInfo prop = configType.GetProperty(propName);
                    if (prop == null) continue;
                    object value = prop.GetValue(config);

                    FieldInfo field = targetType.GetField(propName,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (field != null)
                        field.SetValue(target, Convert.ChangeType(value, field.FieldType));
                }
            }
        }
    }

    /// <summary>Default path configuration values.</summary>
    public class DefaultPathConfig
    {
        public static double PlaneInterval { get; set; } = 5.0;
        public static double SmallestArea { get; set; } = 100.0;
        public static double HomePositionOffset { get; set; } = 100.0;
    }

    /// <summary>
    /// Path configuration values.
    /// </summary>
    public class PathConfig : IConfigBase, ICloneable
    {
        /// <summary>
        /// The static defaults are read when each instance is built, so later changes to
        /// DefaultPathConfig affect only PathConfig objects created afterwards.
        /// </summary>
        public double PlaneInterval { get; set; } = DefaultPathConfig.PlaneInterval;
        public double SmallestArea { get; set; } = DefaultPathConfig.SmallestArea;
        public double HomePositionOffset { get; set; } = DefaultPathConfig.HomePositionOffset;

        public object Clone()
        {
            // All three properties are doubles, so the memberwise copy shares no state with the
            // source.
            return MemberwiseClone();
        }
    }
}
