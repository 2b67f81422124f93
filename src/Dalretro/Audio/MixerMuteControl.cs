/*
 * Created by MixerLine for mute controls; it uses the inherited single Value unchanged.
 */
namespace Dalretro.Audio
{
    public class MixerMuteControl : MixerBoolControl
    {
        internal MixerMuteControl(MixerLine mixerLine, AcmInterop.MIXERCONTROL mc)
            : base(mixerLine, mc)
        {
        }
    }
}
