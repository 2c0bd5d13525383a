/*
 * Twelve easter-egg modal styles, numbered from Nes 0 to Master 11.
 */
namespace EvmeRen.Services.EasterEggs
{
    public enum EggModalStyle { Nes, Doom, Dos, Bsod, Genesis, Arcade, Windows, Terminal, PowerOn, WowOk, Quest, Master }
}
