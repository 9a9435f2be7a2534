namespace Project_Insert_Data.Models
{
    /// <summary>
    /// The text that setText draws on a snapshot: vehicle, time, position, speed and driver.
    /// </summary>
    public class _obj_dataGPS
    {
        public string _vehicleNumber;
        public string _time;
        public string _lat;
        public string _long;
        public string _speed;
        public string _namedriver;
        public string _driverid;

        /// <summary>
        /// Vehicle number and time.
        /// </summary>
        public string _tostring_txt1()
        {
            return _vehicleNumber + "  " + _time;
        }

        /// <summary>
        /// Vehicle number, time, latitude and longitude.
        /// </summary>
        public string _tostring_txt1Long()
        {
            return _tostring_txt1() + "  Lat: " + _lat + "  Long: " + _long;
        }

        /// <summary>
        /// Vehicle number, time, position and speed.
        /// </summary>
        public string _tostring_txt1LongSpeed()
        {
            return _tostring_txt1Long() + "  Speed: " + _speed + " km/h";
        }

        /// <summary>
        /// Driver name and id; empty when the device has neither, so no driver line is drawn.
        /// </summary>
        public string _tostring_txt_driver()
        {
            if (string.IsNullOrEmpty(_namedriver) && string.IsNullOrEmpty(_driverid))
                return "";
            return "Driver: " + _namedriver + "  " + _driverid;
        }
    }
}
