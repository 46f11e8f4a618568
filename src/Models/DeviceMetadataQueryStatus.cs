/*
 * Version query outcome; a failure is printed and is not fatal.
 */
namespace JalraVel.Models;

public enum DeviceMetadataQueryStatus
{
    Success,
    ResponseTimeout,
    InvalidResponse
}
