/*
 * Lists the loading animation choices, including turning it off.
 */
namespace ServerLoadingScreen;

internal enum LoadingAnimation : byte
{
    Hammer,
    Campfire,
    Off
}
