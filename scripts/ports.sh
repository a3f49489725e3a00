# The one place where the ports of the local server are set (both listen on 127.0.0.1 only).
WAM_HTTP_PORT=${WAM_HTTP_PORT:-8080}     # nginx: the address clients use, http://127.0.0.1:8080/
WAM_FASTCGI_PORT=${WAM_FASTCGI_PORT:-9000} # fastcgi-mono-server4, reached only by nginx
