/*
 * Three theme choices: System, Light and Dark, with System as default.
 */
namespace Zaltavik.Core.Settings;

public enum AppTheme
{
    System,
    Light,
    Dark
}
