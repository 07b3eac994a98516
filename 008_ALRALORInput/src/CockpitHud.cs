namespace ALRALOR.Input
{
}
