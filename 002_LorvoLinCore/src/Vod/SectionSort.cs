/*
 * Sort choices, each given a fixed explicit numeric value.
 */
namespace LorvoLin.Core.Vod;

/// <summary>
/// Sort order for section and category windows.
/// </summary>
public enum SectionSort
{
    Recientes = 0,

    Populares = 1,

    Valorados = 2,

    Vistos = 3
}
