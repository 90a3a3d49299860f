/*
 * Stand-in for Windows' user32.dll, which does not exist here: PostThreadMessage, which CALBELIX.API.Amazon.S3 calls to post
 * upload and download progress to a waiting thread, prints each message it is given instead of posting it.
 * Built with: gcc -shared -fPIC -o libuser32.so user32.c (Mono loads libuser32.so for "user32.dll").
 */
#include <stdio.h>

int PostThreadMessage(unsigned int thread_id, unsigned int message, int w_param, int l_param)
{
	printf("PostThreadMessage: thread %u, message 0x%04X, wParam %d, lParam %d\n",
	       thread_id, message, w_param, l_param);
	fflush(stdout);
	return 1;
}
