/*
 * Lists the special moves as enum values backed by a byte, so each move's code fits in a single
 * byte.
 */
namespace RiftRush
{
    enum Move : byte
    {
        /// <summary>
        /// Zero is the default for any unassigned Move, so it reads as None.
        /// </summary>
        None = 0,
        Comet = 1,
        Echo = 2,
        Pulse = 3,
        Switch = 4,
        Overcharge = 5,
        Jetpack = 6,
        Liftoff = 7,
        Vortex = 8,
        Meteor = 9,
        Carousel = 10,
        Scatter = 11,
        Reset = 12,
        Hello = 13,
    }
}
