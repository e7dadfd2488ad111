using System;

namespace AlleTo.Core
{
    /// <summary>
    /// Local tangent-plane projection. It uses the site-centre lat/lon meters-per-degree,
    /// not the per-point formulas.
    /// Game X = east, GameZ = south (= -north).
    /// </summary>
    public static class Geo
    {
        private const double Deg = Math.PI / 180.0;

        // Computed once from the anchor lat.
        private static readonly double MLat;
        private static readonly double MLon;

        static Geo()
        {
            double lat = GameConfig.AnchorLat * Deg;
            // Metres per degree at the anchor latitude only, about 111,001 per degree of latitude
            // and 87,558 per degree of longitude. Every point uses these two values.
            MLat = 111132.92 - 559.82 * Math.Cos(2 * lat) + 1.175 * Math.Cos(4 * lat);
            MLon = 111412.84 * Math.Cos(lat) - 93.5 * Math.Cos(3 * lat);
        }

        public static void LatLonToGame(double lat, double lon, out float x, out float z)
        {
            // Example: 0.001° east of the anchor is about 87.56 m, i.e. x ≈ 4.38 units.
            x = (float)((lon - GameConfig.AnchorLon) * MLon / GameConfig.Scale);
            // North of the anchor gives negative z, matching GameZ = south.
            z = (float)(-(lat - GameConfig.AnchorLat) * MLat / GameConfig.Scale);
        }
        public static void GameToLatLon(float x, float z, out double lat, out double lon)
        {
            // Inverse of LatLonToGame, up to the float rounding of x and z.
            lat = GameConfig.AnchorLat + (-(double)z * GameConfig.Scale) / MLat;
            lon = GameConfig.AnchorLon + ((double)x * GameConfig.Scale) / MLon;
        }
        // Ground height above sea in metres, plus the feet's height above ground or sea.
        public static float RealElevation(float groundY, float feetY, float seaLevel = GameConfig.SeaLevel)
        {
            return (groundY - seaLevel) * GameConfig.Scale
                 + Math.Max(0f, feetY - Math.Max(groundY, seaLevel));
        }
    }
}
