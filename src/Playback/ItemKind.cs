/*
 * Three item kinds, Station, Episode and Track, implicitly valued 0, 1 and 2.
 */
namespace RaldaRex.Playback;

public enum ItemKind
{
    Station,
    Episode,
    Track,
}
