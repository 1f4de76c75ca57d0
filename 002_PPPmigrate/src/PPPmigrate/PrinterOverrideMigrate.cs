using Microsoft.Win32;

namespace PPPmigrate
{
}
