namespace ZalvaTor
{
}
