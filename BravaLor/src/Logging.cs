namespace BravaLor
{
}
