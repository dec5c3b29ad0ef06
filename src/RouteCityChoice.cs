/*
 * Holds a WeatherCity in a field alongside a settable Name property.
 */
namespace Norvetra
{
    internal sealed class RouteCityChoice { internal WeatherCity City; public string Name { get; set; } }
}
