# Stand-in for the remote FTP server that the service uploads to and downloads from.
# It hands on to pyftpdlib (Debian's python3-pyftpdlib): one user with full rights on one folder,
# on 127.0.0.1 port 21, in the foreground.
# Usage: /usr/bin/python3 stubs/ftp_server.py <folder> <user> <password>
import sys

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer


class Handler(FTPHandler):
    def ftp_SIZE(self, path):
        # Mono's FtpWebRequest sends SIZE without TYPE I first; answer it in either type.
        current_type = self._current_type
        self._current_type = 'i'
        try:
            return FTPHandler.ftp_SIZE(self, path)
        finally:
            self._current_type = current_type


def main():
    folder, user, password = sys.argv[1:4]
    authorizer = DummyAuthorizer()
    authorizer.add_user(user, password, folder, perm='elradfmwMT')
    Handler.authorizer = authorizer
    FTPServer(('127.0.0.1', 21), Handler).serve_forever()


if __name__ == '__main__':
    main()
