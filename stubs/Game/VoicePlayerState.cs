// Stand-in for the game's voice chat (Dissonance): a player's voice, as the host says it speaks.
namespace Dissonance
{
    public class VoicePlayerState
    {
        public bool IsSpeaking { get; set; }
        public float Amplitude { get; set; }
    }
}
