/*
 * Controller models as bytes; 8 is skipped, and numbering jumps to 100 and 150.
 */
namespace Lorralor.Assemble.ViewModel.Common
{
    public enum ControllerTypes : byte { HyperionPlus = 0, Nereus, Dione, Rhea, Bert, BertMini, Roomi, ControllerIO, TorvonixController = 9, OA20, PFC100 = 100, PFC200, SRC, AXC = 150 }
}
