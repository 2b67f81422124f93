/*
 * Represents a mixer destination line and builds its source lines lazily. Mixer.GetDestination
 * supplies the destination index and connection count. The first read of Sources asks the mixer
 * driver for each source by index and caches the resulting MixerLine array, so later reads reuse
 * it.
 */
using Conversion;

namespace Dalretro.Audio
{
    public class DestinationLine : MixerLine
    {
        private const uint MIXER_GETLINEINFOF_SOURCE = 1;

        private int destination = 0;
        private int connections = 0;
        private MixerLine[] sources;


        internal DestinationLine(AcmInterop.MIXERLINE mxl, int mixerID,int ndx,int connections)
            : base(mxl, mixerID)
        {
            this.destination = ndx;
            this.connections = connections;
        }

        public MixerLine[] Sources
        {
            get
            {
                if (sources == null)
                {
                    sources = new MixerLine[connections];

                    AcmInterop.MIXERLINE mxl = new AcmInterop.MIXERLINE();
                    mxl.cbStruct = ConversionConstants.MixerLineSize;
                    for (int i = 0; i < connections; i++)
                    {
                        // Destination and source index are set again on every pass because
                        // mixerGetLineInfo fills the same struct with the returned line's details.
                        mxl.dwDestination = destination;
                        mxl.dwSource = i;
                        Mixer.ThrowIfError(AcmInterop.mixerGetLineInfo((uint)MixerID,
                             ref mxl,
                             MIXER_GETLINEINFOF_SOURCE));
                        sources[i] = new MixerLine(mxl, MixerID);
                    }
                }
                return sources;
            }
        }
    }
}
