/*
 * Holds one title string, which is set only by the constructor.
 */
namespace DCS_Firmware_Updater.Model
{
    public class DataItem
    {
        public string Title { get; private set; }

        public DataItem(string title)
        {
            Title = title;
        }
    }
}
