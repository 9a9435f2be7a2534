using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;

namespace Project_Insert_Data.Services
{
    /// <summary>
    /// The khndb4 database: loads the devices and records the times of their newest media.
    /// </summary>
    public class Services_khndb4
    {
        private MySqlConnection connection;

        /// <summary>
        /// Opens a connection with the given connection string.
        /// </summary>
        public Services_khndb4(string connectionString)
        {
            connection = new MySqlConnection(connectionString);
            connection.Open();
        }

        /// <summary>
        /// Calls the stored procedure sp_get_all_tblcamera_opt and returns its rows. NULL dates
        /// stay null.
        /// </summary>
        public List<Models.tblcamera_opt> sp_get_all_tblcamera_opt()
        {
            List<Models.tblcamera_opt> list = new List<Models.tblcamera_opt>();
            using (MySqlCommand cmd = new MySqlCommand("sp_get_all_tblcamera_opt", connection))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(new Models.tblcamera_opt
                        {
                            DeviceID = Convert.ToInt32(reader["DeviceID"]),
                            Imei = reader["Imei"].ToString(),
                            VehicleNumber = reader["VehicleNumber"].ToString(),
                            namedriver = reader["namedriver"].ToString(),
                            driverid = reader["driverid"].ToString(),
                            DateSave_Video = reader["DateSave_Video"] as DateTime?,
                            DateSave_Img = reader["DateSave_Img"] as DateTime?
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Runs the batch of UPDATE statements as it is given.
        /// </summary>
        public void update_datesave_video_img(string sql)
        {
            using (MySqlCommand cmd = new MySqlCommand(sql, connection))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public void closeConnect()
        {
            connection.Close();
        }
    }
}
