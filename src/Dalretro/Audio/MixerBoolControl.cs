/*
 * Fallback control type that MixerLine creates for unrecognized control types; also the base of
 * MixerMuteControl.
 */
namespace Dalretro.Audio
{
    public class MixerBoolControl : MixerControl
    {

        internal MixerBoolControl(MixerLine mixerLine, AcmInterop.MIXERCONTROL mc)
            : base(mixerLine, mc)
        {
        }
    }
}
