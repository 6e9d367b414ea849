// Stand-in for the vision server's result type (outside code of the machine maker, not to be had
// here): holds what IntactVisionServer.GetResult hands out for one camera.
using System;

namespace IntactVisionServer.Common
{
    public class IntactVisionResult
    {
        public byte[] VideoImage { get; set; }
        public byte[] ResultImage { get; set; }
        public double[] Anomalies { get; set; }
        public DateTime TimeStamp { get; set; }
    }
}
