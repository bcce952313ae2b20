/* Stand-in for the Windows API (kernel32, user32, dwmapi, shell32) that the programs call through
   DllImport; Mono on Linux has none of it. Built by stubs/Stubs.targets into libbravato-winapi.so
   beside each program and mapped by the <dllmap> entries in each assembly's .config. Only the entry
   points the code calls, each doing the plain thing here: libraries load through dlopen, sockets
   lose inheritance through FD_CLOEXEC, there are no native windows, DCs or process snapshots, job
   objects are refused, and SetComputerNameEx never renames this machine: it appends the request to
   the file named by BRAVATO_STUB_LOG (when set) and fails with ERROR_NOT_SUPPORTED. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
typedef uint16_t wc; typedef void *H;
static char *utf8(const wc *s){size_t n=0;while(s[n])n++;char *o=malloc(3*n+3),*q=o;
 for(size_t i=0;i<n;i++){unsigned c=s[i];
  if(c>=0xD800&&c<0xDC00&&s[i+1]>=0xDC00&&s[i+1]<0xE000)c=0x10000+((c-0xD800)<<10)+(s[++i]-0xDC00);
  if(c<0x80)*q++=c;else if(c<0x800){*q++=0xC0|c>>6;*q++=0x80|(c&63);}
  else if(c<0x10000){*q++=0xE0|c>>12;*q++=0x80|(c>>6&63);*q++=0x80|(c&63);}
  else{*q++=0xF0|c>>18;*q++=0x80|(c>>12&63);*q++=0x80|(c>>6&63);*q++=0x80|(c&63);}}
 *q=0;return o;}
/* kernel32 */
int SetHandleInformation(intptr_t fd,unsigned mask,unsigned flags){if(!(mask&1))return 1;
 int f=fcntl((int)fd,F_GETFD);return f>=0&&fcntl((int)fd,F_SETFD,flags&1?f&~FD_CLOEXEC:f|FD_CLOEXEC)==0;}
/* A bare name found in the current folder loads from there, as Windows finds it. */
H LoadLibraryEx(const wc *file,H reserved,unsigned flags){char *p=utf8(file),b[4096];
 if(!strchr(p,'/')&&access(p,F_OK)==0&&snprintf(b,sizeof b,"./%s",p)<(int)sizeof b){free(p);p=strdup(b);}
 H m=dlopen(p,RTLD_NOW|RTLD_LOCAL);free(p);if(!m)errno=126;return m;}
H GetProcAddress(H module,const char *name){return module?dlsym(module,name):0;}
int FreeLibrary(H module){return dlclose(module)==0;}
unsigned GetOEMCP(void){return 936;}
int SetComputerNameEx(int kind,const wc *name){const char *log=getenv("BRAVATO_STUB_LOG");FILE *f=log?fopen(log,"a"):0;
 if(f){char *n=utf8(name);fprintf(f,"SetComputerNameEx %d %s\n",kind,n);free(n);fclose(f);}errno=50;return 0;}
H CreateToolhelp32Snapshot(unsigned flags,unsigned pid){return (H)-1;}
int Process32FirstW(H snap,void *entry){return 0;}
int Process32NextW(H snap,void *entry){return 0;}
int CloseHandle(H handle){return 1;}
H CreateJobObject(H security,const wc *name){return 0;}
int SetInformationJobObject(H job,int kind,H info,unsigned size){return 0;}
int AssignProcessToJobObject(H job,H process){return 0;}
H LocalFree(H p){free(p);return 0;}
/* user32 and dwmapi: no native windows, so nothing is found, drawn or sent. */
int EnumWindows(H callback,H p){return 1;}
int IsWindow(H w){return 0;}
H GetForegroundWindow(void){return 0;}
unsigned GetWindowThreadProcessId(H w,unsigned *pid){if(pid)*pid=0;return 0;}
int GetClassName(H w,wc *name,int max){if(max>0)*name=0;return 0;}
H SetParent(H child,H parent){return 0;}
int MoveWindow(H w,int x,int y,int width,int height,int repaint){return 0;}
int ShowWindow(H w,int command){return 0;}
H GetWindowLongPtrW(H w,int index){return 0;}
H SetWindowLongPtrW(H w,int index,H value){return 0;}
H SendMessage(H w,int message,H wparam,H lparam){return 0;}
H SendMessageW(H w,int message,H wparam,H lparam){return 0;}
int GetScrollBarInfo(H w,int id,H info){return 0;}
int GetWindowRect(H w,H rect){return 0;}
int GetClientRect(H w,H rect){return 0;}
int ClientToScreen(H w,H point){return 0;}
int GetCursorPos(H point){return 0;}
H GetWindowDC(H w){return 0;}
int ReleaseDC(H w,H dc){return 0;}
int TrackMouseEvent(H track){return 0;}
int RedrawWindow(H w,H rect,H region,unsigned flags){return 0;}
int DwmSetWindowAttribute(H w,int attribute,H value,int size){return (int)0x80004001;}
/* There is no display mode to change here: the request is recorded like SetComputerNameEx and
   refused with DISP_CHANGE_FAILED. */
int ChangeDisplaySettingsW(const char *mode,unsigned flags){const char *log=getenv("BRAVATO_STUB_LOG");FILE *f=log?fopen(log,"a"):0;
 if(f){fprintf(f,"ChangeDisplaySettingsW %dx%d\n",*(const int *)(mode+172),*(const int *)(mode+176));fclose(f);}return -1;}
/* shell32: one block holding the pointer table and the strings, freed by LocalFree. The program
   name ends at whitespace or its closing quote; then 2n backslashes and a quote give n backslashes
   and toggle quoting, 2n+1 give n and a literal quote, and "" inside quotes is a literal quote. */
H CommandLineToArgvW(const wc *s,int *count){size_t n=0;while(s[n])n++;
 wc **argv=malloc((n+2)*sizeof(wc*)+(2*n+2)*sizeof(wc)),*o=(wc*)(argv+n+2);const wc *p=s;int c=0;
 argv[c++]=o;if(*p=='"'){p++;while(*p&&*p!='"')*o++=*p++;if(*p)p++;}else while(*p&&*p!=' '&&*p!='\t')*o++=*p++;*o++=0;
 for(;;){while(*p==' '||*p=='\t')p++;if(!*p)break;argv[c++]=o;int q=0;
  while(*p&&(q||(*p!=' '&&*p!='\t'))){
   if(*p=='\\'){int b=0;while(*p=='\\'){b++;p++;}
    if(*p=='"'){for(int i=0;i<b/2;i++)*o++='\\';if(b%2){*o++='"';p++;}}else while(b--)*o++='\\';}
   else if(*p=='"'){if(q&&p[1]=='"'){*o++='"';p+=2;}else{q=!q;p++;}}
   else *o++=*p++;}
  *o++=0;}
 argv[c]=0;*count=c;return argv;}
