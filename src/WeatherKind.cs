/*
 * Weather categories that Weather.Classify maps environment names onto.
 */
namespace ClockDaddy
{
    public enum WeatherKind { Unknown, Clear, Mist, LightRain, Rain, Storm, Snow, Snowstorm, AshRain, Dark }
}
