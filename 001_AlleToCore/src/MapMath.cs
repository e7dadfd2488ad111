using System;
using System.Collections.Generic;

namespace AlleTo.Core
{
    // Plain data model for the server-baked map, so host and client agree on it.
    [Serializable]
    public sealed class MapLayer
    {
        public string id;            // "context" | "detail"
        public string image;         // web path, e.g. /api/maps/context.png
        public int width;
        public int height;
        // Linear bounding box (degrees) covered by the image.
        public double west;
        public double east;
        public double south;
        public double north;
        public int zoom;             // web-mercator zoom the image was rendered at
    }

    [Serializable]
    public sealed class MapLabel
    {
        public string name;
        public double lat;
        public double lon;
        public int rank;
    }

    [Serializable]
    public sealed class MapMeta
    {
        public int version = 0;
        public List<MapLayer> layers;
        public List<MapLabel> labels;
        public List<string> sources;
        public string bakedAt;
    }

    // Web-mercator math, shared by the baker and the client so pins can be
    // projected onto the baked image. World coords are unit-planar in [0,1].
    public static class MapMath
    {
        const double Deg = Math.PI / 180.0;
        const double MaxLat = 85.05112878;

        public static double MercatorX(double lon) { return (lon + 180.0) / 360.0; }

        public static double MercatorY(double lat)
        {
            // Latitudes beyond ±MaxLat are clamped first, because the log term grows without bound
            // towards the poles; MaxLat is the latitude where y reaches 0 or 1, so the result
            // stays in [0,1].
            double c = Math.Max(-MaxLat, Math.Min(MaxLat, lat));
            return (1.0 - Math.Log(Math.Tan(c * Deg) + 1.0 / Math.Cos(c * Deg)) / Math.PI) / 2.0;
        }

        public static double InverseMercatorY(double y)
        {
            // Inverts MercatorY: y = 0 gives MaxLat, y = 0.5 gives the equator.
            double n = Math.PI - 2.0 * Math.PI * y;
            return 180.0 / Math.PI * Math.Atan(Math.Sinh(n));
        }

        // Project (lat,lon) into a baked layer's pixel space.
        public static void ToLayerPixel(MapLayer layer, double lat, double lon, out double px, out double py)
        {
            double mx0 = MercatorX(layer.west);
            double mx1 = MercatorX(layer.east);
            // North maps to the smaller y, so my0 < my1 and py grows downwards like image rows.
            double my0 = MercatorY(layer.north);
            double my1 = MercatorY(layer.south);
            // Linear in mercator space, not in degrees: a bbox west=-180, east=180 with width 1024
            // puts lon 0 at px 512.
            px = (MercatorX(lon) - mx0) / (mx1 - mx0) * layer.width;
            py = (MercatorY(lat) - my0) / (my1 - my0) * layer.height;
        }
    }
}
