// Namespaces that some files import but that hold no types.

namespace Shared.Client.Decoupler
{
}

namespace Shared.Client.Logic.Provider.Types
{
}

namespace Shared.Client.Logic.Components.Ui.Actions
{
}

namespace Shared.Utility.OsInfo
{
}
