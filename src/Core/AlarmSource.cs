/*
 * Two alarm sources, Radio and Podcast, implicitly valued 0 and 1 in declaration order.
 */
namespace RaldaRex.Core;

public enum AlarmSource
{
    Radio,
    Podcast,
}
