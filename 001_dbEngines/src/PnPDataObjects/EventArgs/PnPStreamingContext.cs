namespace Autodesk.ProcessPower.DataObjects
{
    /// <summary>
    /// This class provides the data that can be passed to the serialization / deserialization 
    /// callbacks.
    /// </summary>
    public class PnPStreamingContext
    {
        /// <summary>
        /// This constructor allows the user to specify an object on which operations such as serialization 
        /// or deserialization will occur
        /// </summary>
        /// <param name="context">
        /// The database object that would be streamed to or from a persistent storage
        /// </param>
        public PnPStreamingContext(PnPDatabase context)
        {
            Context = context;
        }

        /// <summary>
        /// This is the property that returns the database object provided by the user
        /// </summary>
        public PnPDatabase Context { get; set; }
    }
}
