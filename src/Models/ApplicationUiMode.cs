/*
 * Developer mode adds log echo, branding profiles and device listings.
 */
namespace JalraVel.Models;

public enum ApplicationUiMode
{
    Simple,
    Developer
}
