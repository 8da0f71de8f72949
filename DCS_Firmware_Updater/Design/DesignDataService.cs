/*
 * Supplies fixed design-time sample data by calling the callback at once with a DataItem and a
 * null exception.
 */
using DCS_Firmware_Updater.Model;
using System;

namespace DCS_Firmware_Updater.Design
{
    public class DesignDataService : IDataService
    {
        public void GetData(Action<DataItem, Exception> callback)
        {
            // Use this to create design time data

            var item = new DataItem("Welcome to MVVM Light [design]");
            callback(item, null);
        }
    }
}
