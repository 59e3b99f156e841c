using System;
using Privitix.Serialization;

namespace Privitix.Geo
{
    /// <summary>
    /// Bounding Box (Rectangular block) representing 6 values. MaximumX / MinimumX, MaximumY / MinimumY and MaximumZ / MinimumZ.
    /// IMPORTANT!
    /// The MaximumY/MinimumY value are NOT the same as the latitude values. This is important since the latitude is
    /// not an maping with the y-axis in a cartesion coordinate system even thought it's similare. This has to do with 
    /// plane distortions as the distance for one degree latitude is not linear. 
    /// Since the latitudes are only used for service provider functions, this should not affect any other parts of 
    /// the system.
    /// </summary>
    [Serialize]
    public class BoundingBox
    {
        /// <summary>
        /// The time range is kept even when the box has no spatial extent. An invalid box therefore
        /// still answers time-only containment tests.
        /// </summary>
        private DateTime m_dtMin;
        private DateTime m_dtMax;
        private double m_dblMinX = 0;
        private double m_dblMaxX = 0;
        private double m_dblMinY = 0;
        private double m_dblMaxY = 0;
        private double m_dblMinZ = 0;
        private double m_dblMaxZ = 0;
        private double m_dblMinM = 0;
        private double m_dblMaxM = 0;
        /// <summary>
        /// False means the spatial and M ranges carry no meaning and only the time range is used.
        /// </summary>
        private bool m_bValidBox = true;

        /// <summary>
        /// Initialize a bounding box with a value, if the tp is invalid time is utilized
        /// </summary>
        /// <param name="tp"></param>
        public BoundingBox(TrackPoint tp)
        {
            // The time is taken even from an invalid track point. The box then covers just that
            // instant, and the coordinates stay at 0.
            m_dtMin = m_dtMax = tp.UTC; 
            if (tp.Valid)
            {
                m_dblMaxX = m_dblMinX = tp.Position.Longitude;
                m_dblMaxY = m_dblMinY = tp.Position.Latitude;
                m_dblMaxZ = m_dblMinZ = tp.Position.Altitude;
            }
            m_bValidBox = tp.Valid;
        }

        /// <summary>
        /// Initialize a bounding box with a value
        /// </summary>
        /// <param name="pos">Position</param>
        /// <param name="dtUTC">Time</param>
        public BoundingBox(Position pos, DateTime dtUTC) : this(pos.Longitude, pos.Longitude, pos.Latitude, pos.Latitude, pos.Altitude, pos.Altitude, 0, 0, dtUTC, dtUTC) { }
        /// <summary>
        /// Initilaize a bounding box with a 2 set of values Longitude, Latitude (x, y)
        /// </summary>
        /// <param name="dblMinX">Minimum Longitude</param>
        /// <param name="dblMaxX">Maximum Longitude</param>
        /// <param name="dblMinY">Minimum Latitude</param>
        /// <param name="dblMaxY">Maximum Latitude</param>
        public BoundingBox(double dblMinX, double dblMaxX, double dblMinY, double dblMaxY)
        {
            // Each axis pair may arrive in either order and is swapped so that Min <= Max always
            // holds.
            if (dblMinX < dblMaxX)
            {
                m_dblMinX = dblMinX;
                m_dblMaxX = dblMaxX;
            }
            else
            {
                m_dblMaxX = dblMinX;
                m_dblMinX = dblMaxX;
            }

            if (dblMinY < dblMaxY)
            {
                m_dblMinY = dblMinY;
                m_dblMaxY = dblMaxY;
            }
            else
            {
                m_dblMaxY = dblMinY;
                m_dblMinY = dblMaxY;
            }

            // A box counts as valid only if some bound is non-zero. A box exactly at (0,0) with
            // zero Z and M is therefore treated as invalid. This is the case IsEmpty tests for.
            m_bValidBox = (m_dblMaxM != 0 || m_dblMaxX != 0 || m_dblMaxY != 0 || m_dblMaxZ != 0 || m_dblMinM != 0 || m_dblMinX != 0 || m_dblMinY != 0 || m_dblMinZ != 0);
        }
        /// <summary>
        /// Initialize a bounding box with ranges for Longitude, Latitude, Altitude, M and Time (x, y, z, m, t)
        /// </summary>
        /// <param name="dblMinX">Minimum Longitude</param>
        /// <param name="dblMaxX">Maximum Longitude</param>
        /// <param name="dblMinY">Minimum Latitude</param>
        /// <param name="dblMaxY">Maximum Latitude</param>
        /// <param name="dblMinZ">Minimum Altitude</param>
        /// <param name="dblMaxZ">Maximum Altitude</param>
        /// <param name="dblMinM">Minimum M value</param>
        /// <param name="dblMaxM">Maximum M value</param>
        /// <param name="dtMin">Minimum Time</param>
        /// <param name="dtMax">Maximum Time</param>
        public BoundingBox(double dblMinX, double dblMaxX, double dblMinY, double dblMaxY, double dblMinZ, double dblMaxZ, double dblMinM, double dblMaxM, DateTime dtMin, DateTime dtMax) : this(dblMinX, dblMaxX, dblMinY, dblMaxY)
        {
            if (dblMinZ < dblMaxZ)
            {
                m_dblMinZ = dblMinZ;
                m_dblMaxZ = dblMaxZ;
            }
            else
            {
                m_dblMaxZ = dblMinZ;
                m_dblMinZ = dblMaxZ;
            }

            if (dblMinM < dblMaxM)
            {
                m_dblMinM = dblMinM;
                m_dblMaxM = dblMaxM;
            }
            else
            {
                m_dblMaxM = dblMinM;
                m_dblMinM = dblMaxM;
            }

            if (dtMin < dtMax)
            {
                m_dtMin = dtMin;
                m_dtMax = dtMax;
            }
            else
            {
                m_dtMax = dtMin;
                m_dtMin = dtMax;
            }

            // Validity is recomputed here because the chained constructor ran before Z and M were
            // set.
            m_bValidBox = (m_dblMaxM != 0 || m_dblMaxX != 0 || m_dblMaxY != 0 || m_dblMaxZ != 0 || m_dblMinM != 0 || m_dblMinX != 0 || m_dblMinY != 0 || m_dblMinZ != 0);
        }

        /// <summary>
        /// Check if a track point is part of the bounding box
        /// </summary>
        /// <param name="tp">Track Point</param>
        /// <returns>true if the track point is part of bounding box else false</returns>
        public Boolean IsInside(TrackPoint tp)
        {
            Boolean bInside = false;
            // A track point without a valid position is judged by time alone.
            if (tp.Valid)
            {
                // A valid point never lies inside a box without spatial extent, so Expand builds a
                // fresh spatial box for it.
                if (m_bValidBox)
                    bInside = this.IsInside(tp.Position.Longitude, tp.Position.Latitude, tp.Position.Altitude, 0, tp.UTC);
                else
                    bInside = false;
            }
            else
                bInside = (tp.UTC <= m_dtMax && tp.UTC >= m_dtMin);

            return bInside;
        }

        /// <summary>
        /// Check if a position and time is part of the bounding box
        /// </summary>
        /// <param name="pos">Position</param>
        /// <param name="dtUTC">Time</param>
        /// <returns>true if the position is part of bounding box else false</returns>
        public Boolean IsInside(Position pos, DateTime dtUTC)
        {
            // M is passed as the box's own MaxM, so the M test always passes and only X, Y, Z and
            // time decide.
            return IsInside(pos.Longitude, pos.Latitude, pos.Altitude, this.m_dblMaxM, dtUTC);
        }


        /// <summary>
        /// Check if a Longitude, Latitude is within the 2D Bounding box
        /// </summary>
        /// <param name="dblX">Longitude</param>
        /// <param name="dblY">Latitude</param>
        /// <returns>true if the value is part of bounding box else false</returns>
        public Boolean IsInside(double dblX, double dblY)
        {
            Boolean bInside = false;
            // An invalid box contains no X/Y point at all.
            if (m_bValidBox)
                bInside = (dblX <= this.m_dblMaxX && dblX >= m_dblMinX && dblY <= m_dblMaxY && dblY >= m_dblMinY);

            return bInside;
        }


        /// <summary>
        /// Check if a Longitude, Latitude, Altitude, Speed and Time is within the Bounding box
        /// </summary>
        /// <param name="dblX">Longitude</param>
        /// <param name="dblY">Latitude</param>
        /// <param name="dblZ">Altitude</param>
        /// <param name="dblM">Speed in m/s</param>
        /// <param name="dtTime">Time in utc</param>
        /// <returns>true if the value is part of bounding box else false</returns>
        public Boolean IsInside(double dblX, double dblY, double dblZ, double dblM, DateTime dtTime)
        {
            Boolean bInside = false;
            // All five axes must lie within their ranges, bounds inclusive.
            if (m_bValidBox)
                bInside = this.IsInside(dblX, dblY) && (dblZ <= this.m_dblMaxZ && dblZ >= m_dblMinZ) && (dblM <= this.m_dblMaxM && dblM >= m_dblMinM) && (dtTime <= this.m_dtMax && dtTime >= m_dtMin);
            else
                bInside = (dtTime <= this.m_dtMax && dtTime >= m_dtMin);

            return bInside;
        }


        /// <summary>
        /// Expands the bounding box with a new track point
        /// </summary>
        /// <param name="tp">Track Point</param>
        /// <returns>The new expanded bounding box</returns>
        public BoundingBox Expand(TrackPoint tp)
        {
            BoundingBox bbNew = null;
            if (!this.IsInside(tp))
            {
                if (tp.Valid)
                {
                    if (m_bValidBox)
                        bbNew = Expand(tp.Position.Longitude, tp.Position.Latitude, tp.Position.Altitude, 0, tp.UTC);
                    else
                    {
                        // The first valid position starts the spatial range as a single point. The
                        // existing time range is widened to include the point's time.
                        bbNew = new BoundingBox(tp.Position.Longitude, tp.Position.Longitude, tp.Position.Latitude, tp.Position.Latitude, tp.Position.Altitude, tp.Position.Altitude, 0, 0, (tp.UTC < this.MinTime) ? tp.UTC : this.MinTime, (tp.UTC > this.MaxTime) ? tp.UTC : this.MaxTime);
                        // Set explicitly because a point at exactly 0,0,0 would otherwise be
                        // judged invalid by the constructor.
                        bbNew.m_bValidBox = true;
                    }
                }
                else
                {
                    // An invalid point only widens the time range and keeps all spatial bounds as
                    // they are.
                    bbNew = new BoundingBox(this.MinX, this.MaxX, this.MinY, this.MaxY, this.MinZ, this.MaxZ, this.MinM, this.MaxM, (tp.UTC < this.MinTime) ? tp.UTC : this.MinTime, (tp.UTC > this.MaxTime) ? tp.UTC : this.MaxTime);
                    // The validity flag is carried over so that a box which was invalid does not
                    // turn valid through the constructor's non-zero check.
                    bbNew.m_bValidBox = this.m_bValidBox;
                }
            }
            else
                bbNew = this;
            return bbNew;
        }

        /// <summary>
        /// Expands the bounding box with a new position
        /// </summary>
        /// <param name="pos">New point position</param>
        /// <param name="dtUTC">Time</param>
        /// <returns>The new expanded bounding box</returns>
        public BoundingBox Expand(Position pos, DateTime dtUTC)
        {
            return Expand(pos.Longitude, pos.Latitude, pos.Altitude, this.m_dblMaxM, dtUTC);
        }

        /// <summary>
        /// Expands the bounding box with 2 new values
        /// </summary>
        /// <param name="dblX">Longitude</param>
        /// <param name="dblY">Latitude</param>
        /// <returns>The new expanded bounding box</returns>
        public BoundingBox Expand(double dblX, double dblY)
        {
            BoundingBox bbNew = null;
            // Only X and Y are tested and widened. The new box keeps the Z, M and time ranges. A box
            // without spatial extent starts its X and Y ranges at the point, as the other Expand does.
            if (!this.IsInside(dblX, dblY))
            {
                bbNew = new BoundingBox(
                    (dblX < this.m_dblMinX || !m_bValidBox) ? dblX : this.m_dblMinX,
                    (dblX > this.m_dblMaxX || !m_bValidBox) ? dblX : this.m_dblMaxX,
                    (dblY < this.m_dblMinY || !m_bValidBox) ? dblY : this.m_dblMinY,
                    (dblY > this.m_dblMaxY || !m_bValidBox) ? dblY : this.m_dblMaxY,
                    this.m_dblMinZ, this.m_dblMaxZ, this.m_dblMinM, this.m_dblMaxM, this.m_dtMin, this.m_dtMax);
                    // Forced to true so that expanding around 0,0 still yields a usable box.
                    bbNew.m_bValidBox = true;
            }
            else
                bbNew = this;

            return bbNew;
        }

        /// <summary>
        /// Expands the bounding box with 5 new values
        /// </summary>
        /// <param name="dblX">Longitude</param>
        /// <param name="dblY">Latitude</param>
        /// <param name="dblZ">Altitude</param>
        /// <param name="dblM">Speed in m/s</param>
        /// <param name="dtTime">Time in utc</param>
        /// <returns>The new expanded bounding box</returns>
        public BoundingBox Expand(double dblX, double dblY, double dblZ, double dblM, DateTime dtTime)
        {
            BoundingBox bbNew = null;
            // The box is widened on each axis only as far as needed. Example: X range 2..5
            // expanded with X 7 becomes 2..7.
            if (!this.IsInside(dblX, dblY, dblZ, dblM, dtTime))
            {
                if (m_bValidBox)
                {
                    bbNew = new BoundingBox(
                    (dblX < this.m_dblMinX) ? dblX : this.m_dblMinX,
                    (dblX > this.m_dblMaxX) ? dblX : this.m_dblMaxX,
                    (dblY < this.m_dblMinY) ? dblY : this.m_dblMinY,
                    (dblY > this.m_dblMaxY) ? dblY : this.m_dblMaxY,
                    (dblZ < this.m_dblMinZ) ? dblZ : this.m_dblMinZ,
                    (dblZ > this.m_dblMaxZ) ? dblZ : this.m_dblMaxZ,
                    (dblM < this.m_dblMinM) ? dblM : this.m_dblMinM,
                    (dblM > this.m_dblMaxM) ? dblM : this.m_dblMaxM,
                    (dtTime < this.m_dtMin) ? dtTime : this.m_dtMin,
                    (dtTime > this.m_dtMax) ? dtTime : this.m_dtMax);
                    bbNew.m_bValidBox = true;
                }
                else
                {
                    // With no prior spatial extent the new point becomes the whole spatial and M
                    // range, while the time range still grows from the old one.
                    bbNew = new BoundingBox(
                    dblX,
                    dblX,
                    dblY,
                    dblY,
                    dblZ,
                    dblZ,
                    dblM,
                    dblM,
                    (dtTime < this.m_dtMin) ? dtTime : this.m_dtMin,
                    (dtTime > this.m_dtMax) ? dtTime : this.m_dtMax);
                    bbNew.m_bValidBox = true;

                }
            }
            else
                bbNew = this;

            return bbNew;
        }

        /// <summary>
        /// Compare two bounding boxes to determine if they are equel
        /// </summary>
        /// <param name="obj">Other Bouding box</param>
        /// <returns>If equal return true</returns>
        public override bool Equals(object obj)
        {
            BoundingBox bb = obj as BoundingBox;
            // Every bound and both times must match exactly. The validity flag takes no part in
            // the comparison.
            return bb != null && ((bb.MinX == this.MinX) && (bb.MaxX == this.MaxX) && (bb.MinY == this.MinY) && (bb.MaxY == this.MaxY) && (bb.MinZ == this.MinZ) && (bb.MaxZ == this.MaxZ) && (bb.MinM == this.MinM) && (bb.MaxM == this.MaxM) && (bb.MinTime == this.MinTime) && (bb.MaxTime == this.MaxTime));
        }

        /// <summary>
        /// Generate a hash code for the object
        /// </summary>
        /// <returns>The generated hash code</returns>
        public override int GetHashCode()
        {
            // The same fields as Equals. The minimums are weighted so that a box of one point,
            // with each minimum equal to its maximum, does not hash to zero.
            return (MinX.GetHashCode() ^ MinY.GetHashCode() ^ MinZ.GetHashCode() ^ MinM.GetHashCode() ^ MinTime.GetHashCode()) * 31 +
                (MaxX.GetHashCode() ^ MaxY.GetHashCode() ^ MaxZ.GetHashCode() ^ MaxM.GetHashCode() ^ MaxTime.GetHashCode());
        }


        /// <summary>
        /// Get a string representation of the class
        /// </summary>
        /// <returns>A string representation of the class</returns>
        public override string ToString()
        {
            return "(" + m_dblMinX + ", " + m_dblMaxX + ") (" + m_dblMinY + ", " + m_dblMaxY + ") (" + m_dblMinZ + ", " + m_dblMaxZ + ") (" + m_dblMinM + ", " + m_dblMaxM + ") (" + m_dtMin + ", " + m_dtMax + ")";
        }

        /// <summary>
        /// Test if the bounding box is empty
        /// </summary>
        /// <returns>true if it is empty else false</returns>
        public Boolean IsEmpty()
        {
            // Compares against a box whose bounds are all zero and whose times are both
            // default(DateTime). A box holding a real time is therefore never empty, even at 0,0.
            return this.Equals(new BoundingBox(0, 0, 0, 0));
        }

        /// <summary>
        /// Minimum X value
        /// </summary>
        [Serialize(numDecimals = 5)]
        public double MinX
        {
            get { return m_dblMinX; }
        }

        /// <summary>
        /// Maximum X value
        /// </summary>
        [Serialize(numDecimals = 5)]
        public double MaxX
        {
            get { return m_dblMaxX; }
        }

        /// <summary>
        /// Minimum Y value
        /// </summary>
        [Serialize(numDecimals = 5)]
        public double MinY
        { 
            get { return m_dblMinY; }
        }

        /// <summary>
        /// Maximum Y value
        /// </summary>
        [Serialize(numDecimals = 5)]
        public double MaxY
        {
            get { return m_dblMaxY; }
        }

        /// <summary>
        /// Minimum Z value
        /// </summary>
        [Serialize(numDecimals = 5)]
        public double MinZ
        {
            get { return m_dblMinZ; }
        }

        /// <summary>
        /// Maximum Z value
        /// </summary>
        [Serialize(numDecimals = 5)]
        public double MaxZ
        {
            get { return m_dblMaxZ; }
        }

        /// <summary>
        /// Minimum M value
        /// </summary>
        public double MinM
        {
            get { return m_dblMinM; }
        }

        /// <summary>
        /// Maximum M value
        /// </summary>
        public double MaxM
        {
            get { return m_dblMaxM; }
        }
        
        /// <summary>
        /// Minimum Time
        /// </summary>
        [Serialize]
        public DateTime MinTime
        {
            get { return m_dtMin; }
        }

        /// <summary>
        /// Maximum time
        /// </summary>
        [Serialize]
        public DateTime MaxTime
        {
            get { return m_dtMax; }
        }

        public bool ValidBox
        {
            get { return m_bValidBox; }
        }

        
        public Position Center
        {
            get 
            {
                // Simple midpoint of degrees. Example: X 4..6 and Y 50..52 give a center of (5,
                // 51).
                double lon = (MaxX + MinX) / 2.0;
                double lat = (MaxY + MinY) / 2.0;
                double alt = (MaxZ + MinZ) / 2.0;

                return (new Position(lon, lat, alt));
            }
        }
        
        
    }
    
}
