// Namespaces that files of src import but in which no type is needed (yet).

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
