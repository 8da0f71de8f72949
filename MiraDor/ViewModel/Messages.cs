namespace MiraDor.ViewModel
{
    /// <summary>
    /// Asks the network settings window to show the connected device's settings.
    /// </summary>
    public class FetchNetworkMessage
    {
    }

    public class DeleteSequenceCommand
    {
        /// <summary>
        /// Set by SequenceVM's delete command to the sequence that sent it.
        /// </summary>
        public SequenceVM ChoppingBlock { get; set; }
    }

    public class SetMeActiveMessage
    {
        public SequenceVM PickMe { get; set; }
    }
}
