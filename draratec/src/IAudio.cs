/*
 * Contract for playing audio named by a string, with optional replay, and stopping it.
 */
namespace draratec
{
    public interface IAudio
    {
        void Play(string audio, bool replay = false);

        void Stop();
    }
}
