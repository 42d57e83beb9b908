/*
 * Stands in for winmm.dll under Mono on X11: Linux timers already have fine resolution, so
 * raising and restoring the timer period does nothing and reports success (TIMERR_NOERROR).
 */
unsigned timeBeginPeriod(unsigned period)
{
    return 0;
}

unsigned timeEndPeriod(unsigned period)
{
    return 0;
}
