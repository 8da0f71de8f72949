/*
 * Callback contract for data: the caller receives a DataItem and an Exception.
 */
using System;

namespace DCS_Firmware_Updater.Model
{
    public interface IDataService
    {
        void GetData(Action<DataItem, Exception> callback);
    }
}
