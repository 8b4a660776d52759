/*
 * Handles the channel named by Constants.VC_CTXWC for one session and knows none of its messages.
 * ProcessData parses each incoming buffer as XML only to log the name of its first node.
 * PipeStateChange keeps isActive in step with the pipe and raises OnStatusActiveChanged only when
 * the state changes.
 */
using System.IO;
using System.Xml;

namespace Obrotro.RedirectionManager
{
    public sealed class WCManager : RedirectionManagerBase
    {
        // Constructor for the class
        public WCManager(uint sessionUniqueId, Controller controller) : base(sessionUniqueId, Constants.VC_CTXWC, false, controller)
        {
            using (Log.TraceEntryExit())
            {
            }
        }

        // No message of this channel is known: trace the tag that came
        protected override void ProcessData(byte[] data)
        {
            using (Log.TraceEntryExit())
            {
                using var dataStream = new MemoryStream(data);
                XmlReader reader = XmlReader.Create(dataStream);

                if (reader.Read())
                {
                    // reader.Name is the name of the first node read, which is "xml" when the data
                    // starts with an XML declaration rather than an element.
                    Log.TraceInformation("WCManager::ProcessData: received tag {0}", reader.Name);
                }
                else
                {
                    Log.TraceError("WCManager::ProcessData Failed to read data from engine");
                }
            }
        }

        protected override void PipeStateChange(bool newActiveState)
        {
            using (Log.TraceEntryExit())
            {
                Log.TraceInformation("WCManager::PipeStateChange: new state {0}", newActiveState);
                // If the pipe reports the state that is already held, no status change is raised.
                if (isActive != newActiveState)
                {
                    isActive = newActiveState;
                    OnStatusActiveChanged();
                }
            }
        }
    }
}
