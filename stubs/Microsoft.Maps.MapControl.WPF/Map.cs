// Stand-in for the Microsoft.Maps.MapControl.WPF map control: it draws no map tiles. It only places its
// children at their MapLayer positions (Web Mercator around Center at ZoomLevel) and turns a viewport
// point back into a Location, with the members that the program calls.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Microsoft.Maps.MapControl.WPF
{
    public class Location
    {
        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public struct PositionOrigin
    {
        public static readonly PositionOrigin BottomCenter = new PositionOrigin(0.5, 1);

        public PositionOrigin(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    public abstract class CredentialsProvider
    {
    }

    public class ApplicationIdCredentialsProvider : CredentialsProvider
    {
        /// <summary>
        /// The key is ignored here; the library's provider keeps it as ApplicationId and uses it to
        /// authenticate the map's requests.
        /// </summary>
        public ApplicationIdCredentialsProvider(string applicationId)
        {
        }
    }

    public static class MapLayer
    {
        public static readonly DependencyProperty PositionProperty = DependencyProperty.RegisterAttached(
            "Position", typeof(Location), typeof(MapLayer),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsParentArrange));

        public static readonly DependencyProperty PositionOriginProperty = DependencyProperty.RegisterAttached(
            "PositionOrigin", typeof(PositionOrigin), typeof(MapLayer),
            new FrameworkPropertyMetadata(default(PositionOrigin), FrameworkPropertyMetadataOptions.AffectsParentArrange));
    }

    public class Map : Panel
    {
        private Location center = new Location(0, 0);
        private double zoomLevel = 1;

        public Map()
        {
            Background = Brushes.LightBlue;
        }

        /// <summary>
        /// Mode is only a stored string here; in the library it is a MapMode object, such as
        /// RoadMode or AerialMode, and setting it changes the imagery shown.
        /// </summary>
        public string Mode { get; set; }

        public CredentialsProvider CredentialsProvider { get; set; }

        public Location Center
        {
            get { return center; }
            set { center = value; InvalidateArrange(); }
        }

        public double ZoomLevel
        {
            get { return zoomLevel; }
            set { zoomLevel = value; InvalidateArrange(); }
        }

        public Location ViewportPointToLocation(Point viewportPoint)
        {
            double world = WorldSize();
            Point centerPixel = ToPixel(center, world);
            double x = viewportPoint.X - RenderSize.Width / 2 + centerPixel.X;
            double y = viewportPoint.Y - RenderSize.Height / 2 + centerPixel.Y;

            double longitude = x / world * 360 - 180;
            double latitude = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * y / world))) * 180 / Math.PI;
            return new Location(latitude, longitude);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (UIElement child in InternalChildren)
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return new Size();
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double world = WorldSize();
            Point centerPixel = ToPixel(center, world);
            foreach (UIElement child in InternalChildren)
            {
                Location position = (Location)child.GetValue(MapLayer.PositionProperty);
                if (position == null)
                {
                    child.Arrange(new Rect(child.DesiredSize));
                    continue;
                }
                PositionOrigin origin = (PositionOrigin)child.GetValue(MapLayer.PositionOriginProperty);
                Point pixel = ToPixel(position, world);
                double x = pixel.X - centerPixel.X + finalSize.Width / 2 - origin.X * child.DesiredSize.Width;
                double y = pixel.Y - centerPixel.Y + finalSize.Height / 2 - origin.Y * child.DesiredSize.Height;
                child.Arrange(new Rect(new Point(x, y), child.DesiredSize));
            }
            return finalSize;
        }

        private double WorldSize()
        {
            return 256 * Math.Pow(2, zoomLevel);
        }

        private static Point ToPixel(Location location, double world)
        {
            double sinLatitude = Math.Sin(location.Latitude * Math.PI / 180);
            double x = (location.Longitude + 180) / 360 * world;
            double y = (0.5 - Math.Log((1 + sinLatitude) / (1 - sinLatitude)) / (4 * Math.PI)) * world;
            return new Point(x, y);
        }
    }
}
