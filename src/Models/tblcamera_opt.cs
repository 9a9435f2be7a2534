using System;

namespace Project_Insert_Data.Models
{
    /// <summary>
    /// One row of tblcamera_opt: a camera, its vehicle and driver, and the times of its newest media.
    /// </summary>
    public class tblcamera_opt
    {
        public int DeviceID { get; set; }
        /// <summary>
        /// Names the device's media folder beside the exe.
        /// </summary>
        public string Imei { get; set; }
        public string VehicleNumber { get; set; }
        public string namedriver { get; set; }
        public string driverid { get; set; }
        /// <summary>
        /// Time of today's newest mp4; null until the program first records one.
        /// </summary>
        public DateTime? DateSave_Video { get; set; }
        /// <summary>
        /// Time of today's newest jpg; null until the program first records one.
        /// </summary>
        public DateTime? DateSave_Img { get; set; }
    }
}
