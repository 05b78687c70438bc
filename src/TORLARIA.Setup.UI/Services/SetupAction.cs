/*
 * Lists the four operations a setup run can perform: install, repair, modify and remove.
 */
namespace TORLARIA.Setup.UI.Services;
public enum SetupAction { Install, Repair, Modify, Remove }
