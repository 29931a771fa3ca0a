// Namespaces named by using lines of the app's files that hold no types of their own:
// the types those files use are the project's own ones in DrameTia and CalbeRix.
namespace ElmetroMigration
{
}
namespace MirevelMigrationApp
{
}
namespace ServiceIOS.Services
{
}
namespace elmetro.Shared.Jeeventory.Entities
{
}
namespace JalsaVikValueConverters
{
}
namespace GpsTracking.Utils
{
}
namespace ElmetroDelivery_DSD
{
}
namespace ElmeTroSharedEnums
{
}
namespace ElmeTroMobileClassesAndroid
{
}
namespace ElmeTro.Assist
{
}
namespace CalbeRix.Resources
{
}
namespace DrameTia.API
{
}
