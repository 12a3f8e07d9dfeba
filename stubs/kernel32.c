/*
 * Stand-in for the two kernel32 calls that HRDateTime.cs makes: the performance
 * counter is the monotonic clock in nanoseconds, so its frequency is 10^9 a second.
 * Both return nonzero for success, as kernel32 does.
 */
#include <stdint.h>
#include <time.h>

uint32_t QueryPerformanceCounter(int64_t *t)
{
	struct timespec now;

	if (clock_gettime(CLOCK_MONOTONIC, &now) != 0)
		return 0;
	*t = (int64_t)now.tv_sec * 1000000000 + now.tv_nsec;
	return 1;
}

uint32_t QueryPerformanceFrequency(int64_t *t)
{
	*t = 1000000000;
	return 1;
}
