/* Stand-in for a GarveDex server, which can't be had here, for StressClient:
   garvedex-server PORT listens on 127.0.0.1:PORT, a thread a connection, and
   answers each command line OK, or "ERR empty command" to an empty command
   ("" or "CALL " alone). Built into the output folder by the library's build. */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

static void *serve(void *arg)
{
	int fd = (int)(long)arg;
	FILE *in = fdopen(fd, "r");
	char *line = NULL;
	size_t size = 0;
	ssize_t length;
	while ((length = getline(&line, &size, in)) >= 0) {
		const char *reply;
		while (length > 0 && (line[length - 1] == '\n' || line[length - 1] == '\r'))
			line[--length] = 0;
		reply = length == 0 || strcmp(line, "CALL ") == 0 ? "ERR empty command\n" : "OK\n";
		if (send(fd, reply, strlen(reply), MSG_NOSIGNAL) < 0)
			break;
	}
	free(line);
	fclose(in);
	return NULL;
}

int main(int argc, char **argv)
{
	struct sockaddr_in address;
	int listener, fd, on = 1;
	pthread_t thread;
	if (argc != 2) {
		fprintf(stderr, "usage: garvedex-server PORT\n");
		return 2;
	}
	memset(&address, 0, sizeof address);
	address.sin_family = AF_INET;
	address.sin_port = htons(atoi(argv[1]));
	address.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
	listener = socket(AF_INET, SOCK_STREAM, 0);
	setsockopt(listener, SOL_SOCKET, SO_REUSEADDR, &on, sizeof on);
	if (bind(listener, (struct sockaddr *)&address, sizeof address) != 0 || listen(listener, 64) != 0) {
		perror("garvedex-server");
		return 1;
	}
	while ((fd = accept(listener, NULL, NULL)) >= 0) {
		if (pthread_create(&thread, NULL, serve, (void *)(long)fd) == 0)
			pthread_detach(thread);
		else
			close(fd);
	}
	return 0;
}
