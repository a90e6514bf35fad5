/*
 * Binds a settings class from in-memory configuration through ConfigurationEnumSanitizer and
 * checks how enum values are treated. Unknown names and undefined numbers leave the property at
 * its initial value, while the rest of the section, nested objects included, still binds.
 */
using Microsoft.Extensions.Configuration;
using Nordatra.WpfFoundation.Configuration;

namespace GalreMex.Tests.Foundation;

public class ConfigurationEnumSanitizerTests
{
    public enum Mode { System, Light, Dark }

    /// <summary>
    /// Inner.Mode starts at Light, so a fallback here keeps Light rather than the enum default
    /// System.
    /// </summary>
    public class Inner { public Mode Mode { get; set; } = Mode.Light; public int Count { get; set; } }

    public class Settings
    {
        public Mode Mode { get; set; }
        public string Name { get; set; } = "";
        public Inner Inner { get; set; } = new();
    }

    private static Settings Bind(params (string Key, string Value)[] values)
        => ConfigurationEnumSanitizer.Bind<Settings>(new ConfigurationBuilder().AddInMemoryCollection(
            values.Select(v => new KeyValuePair<string, string?>(v.Key, v.Value))));

    [Fact]
    public void Unknown_enum_values_fall_back_to_the_default_and_the_rest_still_binds()
    {
        // Purple is not a Mode name and 7 is not a defined Mode value, so both are dropped, yet
        // Name and Inner:Count still bind.
        var settings = Bind(("Mode", "Purple"), ("Name", "a"), ("Inner:Mode", "7"), ("Inner:Count", "3"));

        Assert.Equal(Mode.System, settings.Mode);
        Assert.Equal("a", settings.Name);
        Assert.Equal(Mode.Light, settings.Inner.Mode);
        Assert.Equal(3, settings.Inner.Count);
    }

    [Fact]
    public void Valid_enum_values_in_any_case_or_as_numbers_are_kept()
    {
        // Names match regardless of case, and 0 is the defined value System.
        var settings = Bind(("Mode", "dark"), ("Inner:Mode", "0"));

        Assert.Equal(Mode.Dark, settings.Mode);
        Assert.Equal(Mode.System, settings.Inner.Mode);
    }
}
