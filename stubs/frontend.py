"""Stand-in for the front end: frontend.py COMMAND TEXT."""
import os, sys, threading
from ctypes import *

user32 = CDLL(os.path.dirname(os.path.abspath(__file__)) + '/libuser32.so')
PROC = CFUNCTYPE(c_ssize_t, c_ssize_t, c_uint, c_ssize_t, c_void_p)


class COPYDATASTRUCT(Structure):
    _fields_ = [('dwData', c_ssize_t), ('cbData', c_int), ('lpData', c_void_p)]


class WNDCLASS(Structure):
    _fields_ = [('style', c_int), ('proc', PROC), ('extra', c_int * 2), ('handles', c_void_p * 5), ('name', c_char_p)]


@PROC
def window_procedure(hwnd, msg, wparam, lparam):
    cds = COPYDATASTRUCT.from_address(lparam)
    print('0x%x %s' % (cds.dwData, string_at(cds.lpData, cds.cbData - 2).decode('utf-16-le')), flush=True)
    os._exit(0)


user32.RegisterClass(byref(WNDCLASS(proc=window_procedure, name=b'SkyDriveDllClass')))
user32.CreateWindowEx(0, b'SkyDriveDllClass', b'SkyDriveDllName')
backend = user32.FindWindow(b'SkyDriveExeClass', b'SkyDriveExeName')
if not backend:
    sys.exit('no back end runs')
data = (sys.argv[2] + '\0').encode('utf-16-le')
cds = COPYDATASTRUCT(int(sys.argv[1], 16), len(data), cast(data, c_void_p))
threading.Thread(target=user32.SendMessage, args=(c_ssize_t(backend), 0x4A, 0, byref(cds)), daemon=True).start()
threading.Event().wait(5)
