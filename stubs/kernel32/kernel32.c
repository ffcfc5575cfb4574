/*
 * Stand-in for the kernel32 named-pipe calls used by IBN_SERVER_ASPNET's MCmWebClass.
 * \\.\pipe\NAME is a Unix seqpacket socket NAME in the folder named by IBN_PIPE_DIR (default /tmp);
 * handles are the socket descriptors, and the last error is kept per thread as Windows codes.
 */
#include <errno.h>
#include <string.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>
#include <sys/socket.h>
#include <sys/un.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_SEM_TIMEOUT 121
#define ERROR_PIPE_BUSY 231
#define ERROR_BROKEN_PIPE 109
#define ERROR_MORE_DATA 234

static __thread unsigned int last_error;

static int pipe_address( const char *name, struct sockaddr_un *addr )
{
	const char *dir = getenv( "IBN_PIPE_DIR" );
	if( strncmp( name, "\\\\.\\pipe\\", 9 ) != 0 )
		return -1;
	memset( addr, 0, sizeof( *addr ) );
	addr->sun_family = AF_UNIX;
	snprintf( addr->sun_path, sizeof( addr->sun_path ), "%s/%s", dir && *dir ? dir : "/tmp", name + 9 );
	return 0;
}

static int pipe_connect( const char *name )
{
	struct sockaddr_un addr;
	int fd;
	if( pipe_address( name, &addr ) < 0 )
	{
		last_error = ERROR_FILE_NOT_FOUND;
		return -1;
	}
	fd = socket( AF_UNIX, SOCK_SEQPACKET, 0 );
	if( fd < 0 || connect( fd, (struct sockaddr *) &addr, sizeof( addr ) ) < 0 )
	{
		last_error = errno == EAGAIN ? ERROR_PIPE_BUSY : ERROR_FILE_NOT_FOUND;
		if( fd >= 0 )
			close( fd );
		return -1;
	}
	return fd;
}

unsigned int GetLastError( void )
{
	return last_error;
}

int CreateFile( const char *name, unsigned int access, unsigned int share, unsigned int attr,
	unsigned int disposition, unsigned int flags, unsigned int templ )
{
	return pipe_connect( name );
}

int WaitNamedPipe( const char *name, int timeout )
{
	int waited;
	for( waited = 0; waited <= timeout; waited += 50 )
	{
		int fd = pipe_connect( name );
		if( fd >= 0 )
		{
			close( fd );
			return 1;
		}
		usleep( 50000 );
	}
	last_error = ERROR_SEM_TIMEOUT;
	return 0;
}

int SetNamedPipeHandleState( int pipe, int *mode, void *count, void *timeout )
{
	int type;
	socklen_t len = sizeof( type );
	if( getsockopt( pipe, SOL_SOCKET, SO_TYPE, &type, &len ) < 0 )
	{
		last_error = ERROR_INVALID_HANDLE;
		return 0;
	}
	return 1;
}

int WriteFile( int file, const void *data, unsigned int size, unsigned int *written, unsigned int overlapped )
{
	ssize_t n = send( file, data, size, MSG_NOSIGNAL );
	if( n < 0 )
	{
		last_error = errno == EBADF || errno == ENOTSOCK ? ERROR_INVALID_HANDLE : ERROR_BROKEN_PIPE;
		return 0;
	}
	*written = (unsigned int) n;
	return 1;
}

int TransactNamedPipe( int pipe, const void *in, unsigned int in_size, void *out, unsigned int out_size,
	unsigned int *read, unsigned int overlapped )
{
	unsigned int written;
	ssize_t n;
	if( ! WriteFile( pipe, in, in_size, &written, 0 ) )
		return 0;
	n = recv( pipe, out, out_size, MSG_TRUNC );
	if( n <= 0 )
	{
		last_error = ERROR_BROKEN_PIPE;
		return 0;
	}
	*read = (unsigned int) n < out_size ? (unsigned int) n : out_size;
	if( (size_t) n > out_size )
	{
		last_error = ERROR_MORE_DATA;
		return 0;
	}
	return 1;
}

int CloseHandle( int handle )
{
	if( close( handle ) < 0 )
	{
		last_error = ERROR_INVALID_HANDLE;
		return 0;
	}
	return 1;
}
