/*
 * The languages the app can switch between: Ukrainian and English.
 */
using System.Windows;

namespace ZalvaVel.Services;

public enum AppLanguage
{
    Ukrainian,
    English
}
