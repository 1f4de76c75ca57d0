namespace PPPmigrate
{
}
