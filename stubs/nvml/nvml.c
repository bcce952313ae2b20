/* Stand-in for NVIDIA's NVML driver library (nvml.dll), which can't be had here: only the nvml*
   entry points the Client binds (main.cs Nvml, HiveNvidia.cs, MiningGpuInventory.cs). Built by
   stubs/Stubs.targets into each program's output folder as nvml.dll (an ELF library that the
   Windows API stand-in's LoadLibraryEx dlopens; the Client looks for it in the current folder).
   It is a device stand-in over the same GPU file as the NvAPIWrapper stand-in (BRAVATO_NVAPI_GPUS,
   default nvapi-gpus.json beside this library): it reads the file on every call and writes each
   set back to it, so what one API sets the other reads. Mapping: clock offsets are the "core" and
   "mem" deltas (kHz) in steps of 1000 and 500 kHz; the power limit is the "power" target (per cent
   mille) times "watts" (board power at 100 %, default 100) / 100 in mW, and "limit_mw" keeps the
   last limit set here while the target still rounds to it; fan i is the i-th of "fans" (policy 1 =
   manual). NVML-only keys: "clocks" {"core","mem" current MHz, "core_max","mem_max",
   "core_lock","mem_lock" (0 = none)}, "uuid", "vbios", "arch", "subsystem", "temperature" (°C),
   "power_usage_mw", "memory_used_kb", with plain defaults when absent. A GPU without a section
   doesn't support it (NVML code 3); a bad handle, index or value is code 2. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
typedef unsigned U;
static char *J, file[4096];
/* The file's JSON, walked in place: ws skips blanks, skip passes one value, member finds a key of
   an object, item the i-th value of an array. */
static char *ws(char *p){return p+strspn(p," \t\r\n");}
static char *skip(char *p){int d=0;p=ws(p);
 do{if(*p=='"'){for(p++;*p&&*p!='"';p++)if(*p=='\\'&&p[1])p++;if(*p)p++;}else if(*p=='{'||*p=='['){d++;p++;}
  else if(*p=='}'||*p==']'){d--;p++;}else if(d)p++;else p+=strcspn(p,",}] \t\r\n");}while(d>0&&*p);return p;}
static char *member(char *o,const char *key){if(!o||*o!='{')return 0;size_t n=strlen(key);
 for(char *p=ws(o+1);*p=='"';){char *v=ws(ws(skip(p))+1);if(!strncmp(p+1,key,n)&&p[n+1]=='"')return v;p=ws(skip(v));if(*p==',')p=ws(p+1);}return 0;}
static char *item(char *a,U i){if(!a||*a!='[')return 0;char *p=ws(a+1);
 for(;i&&*p&&*p!=']';i--){p=ws(skip(p));if(*p==',')p=ws(p+1);}return *p&&*p!=']'?p:0;}
static long long num(char *o,const char *key,long long fallback){char *v=member(o,key);return v&&(*v=='-'||(*v>='0'&&*v<='9'))?strtoll(v,0,10):fallback;}
static void load(void){
 if(!*file){const char *env=getenv("BRAVATO_NVAPI_GPUS");Dl_info me;
  if(env)snprintf(file,sizeof file,"%s",env);else if(dladdr((void *)load,&me)){snprintf(file,sizeof file,"%s",me.dli_fname);char *s=strrchr(file,'/');snprintf(s?s+1:file,sizeof file-(s?s+1-file:0),"nvapi-gpus.json");}}
 free(J);J=0;FILE *f=fopen(file,"rb");long n=0;
 if(f&&!fseek(f,0,SEEK_END)&&(n=ftell(f))>0&&!fseek(f,0,SEEK_SET)&&(J=malloc(n+1))&&fread(J,1,n,f)==(size_t)n)J[n]=0;else{free(J);J=strdup("{}");}
 if(f)fclose(f);}
/* The whole file goes back through a rename, as the NvAPIWrapper stand-in writes it. */
static int save(void){char tmp[4200];snprintf(tmp,sizeof tmp,"%s.%d.tmp",file,(int)getpid());FILE *f=fopen(tmp,"wb");
 if(!f)return 999;int ok=fputs(J,f)>=0;ok&=fclose(f)==0;return ok&&rename(tmp,file)==0?0:999;}
/* GPU handles are their place in the file, from 1; s picks a section of the GPU, i an item of it. */
static char *at(void *h,const char *s,long i){intptr_t g=(intptr_t)h-1;char *o=g>=0?item(member(ws(J),"gpus"),g):0;
 if(o&&s)o=member(o,s);return o&&i>=0?item(o,i):o;}
static int find(void *h,const char *s,long i,char **o){load();if(!at(h,0,-1))return 2;*o=at(h,s,i);return *o?0:at(h,s,-1)?2:3;}
#define FIND(s,i) char *o;int rc=find(h,s,i,&o);if(rc)return rc
/* Replaces the key's value, or adds the key to the object, in the loaded text. */
static void put(void *h,const char *s,long i,const char *key,long long v){char t[96],*o=at(h,s,i),*m=member(o,key);size_t from,cut=0,n=strlen(J),k;
 if(m){from=m-J;cut=skip(m)-m;snprintf(t,sizeof t,"%lld",v);}else{from=o+1-J;snprintf(t,sizeof t,"\"%s\":%lld%s",key,v,*ws(o+1)=='}'?"":",");}
 k=strlen(t);J=realloc(J,n+k+1);memmove(J+from+k,J+from+cut,n-from-cut+1);memcpy(J+from,t,k);}
/* Copies a JSON string value (or the fallback) out as UTF-8; code 7 when it doesn't fit. */
static int text(char *v,const char *fallback,char *out,U size){char b[512];size_t n=0;
 if(!v||*v!='"')n=snprintf(b,sizeof b,"%s",fallback);
 else for(v++;*v&&*v!='"'&&n<sizeof b-4;v++){unsigned c=(unsigned char)*v;if(c!='\\'){b[n++]=c;continue;}
  switch(c=*++v){case 'b':c='\b';break;case 'f':c='\f';break;case 'n':c='\n';break;case 'r':c='\r';break;case 't':c='\t';break;case 'u':sscanf(v+1,"%4x",&c);v+=4;}
  if(c<0x80)b[n++]=c;else if(c<0x800){b[n++]=0xC0|c>>6;b[n++]=0x80|(c&63);}else{b[n++]=0xE0|c>>12;b[n++]=0x80|(c>>6&63);b[n++]=0x80|(c&63);}}
 if(n+1>size)return 7;memcpy(out,b,n);out[n]=0;return 0;}
int nvmlInit_v2(void){return 0;}
int nvmlDeviceGetCount_v2(U *n){load();char *g=member(ws(J),"gpus");for(*n=0;item(g,*n);++*n);return 0;}
int nvmlDeviceGetHandleByIndex_v2(U i,void **h){load();if(!at((void *)(intptr_t)(i+1),0,-1))return 2;*h=(void *)(intptr_t)(i+1);return 0;}
typedef struct{char legacy[16];U domain,bus,device,id,subsystem;char busId[32];}Pci;
int nvmlDeviceGetPciInfo_v3(void *h,Pci *p){FIND(0,-1);memset(p,0,sizeof *p);p->bus=num(o,"bus",0);p->device=num(o,"slot",0);p->id=(U)num(o,"id",0)<<16|0x10DE;p->subsystem=num(o,"subsystem",0);
 snprintf(p->legacy,16,"%04X:%02X:%02X.0",0,p->bus,p->device);snprintf(p->busId,32,"%08X:%02X:%02X.0",0,p->bus,p->device);return 0;}
int nvmlDeviceGetName(void *h,char *s,U n){FIND(0,-1);return text(member(o,"name"),"NVIDIA GPU",s,n);}
int nvmlDeviceGetUUID(void *h,char *s,U n){FIND(0,-1);char d[64];snprintf(d,sizeof d,"GPU-00000000-0000-0000-0000-%012llx",(long long)(intptr_t)h);return text(member(o,"uuid"),d,s,n);}
int nvmlDeviceGetVbiosVersion(void *h,char *s,U n){FIND(0,-1);return text(member(o,"vbios"),"00.00.00.00.00",s,n);}
int nvmlDeviceGetArchitecture(void *h,U *v){FIND(0,-1);*v=num(o,"arch",0xFFFFFFFF);return 0;}
int nvmlDeviceGetTemperature(void *h,U sensor,U *v){FIND(0,-1);if(sensor)return 2;*v=num(o,"temperature",0);return 0;}
int nvmlDeviceGetPowerUsage(void *h,U *v){FIND(0,-1);*v=num(o,"power_usage_mw",0);return 0;}
typedef struct{unsigned long long total,free,used;}Memory;
int nvmlDeviceGetMemoryInfo(void *h,Memory *m){FIND(0,-1);m->total=num(o,"memory_kb",0)*1024ULL;m->used=num(o,"memory_used_kb",0)*1024ULL;m->free=m->total-m->used;return 0;}
/* Clock offsets, in whole steps of 1000 kHz (core) or 500 kHz (memory); NVAPI's "editable" flag
   is its own and doesn't bind NVML. */
static int offset(void *h,int mem,int *v,int *min,int *max){FIND(mem?"mem":"core",-1);int u=mem?500:1000;
 if(v)*v=num(o,"delta",0)/u;if(min)*min=num(o,"min",0)/u;if(max)*max=num(o,"max",0)/u;return 0;}
static int setoffset(void *h,int mem,int v){FIND(mem?"mem":"core",-1);long long khz=v*(mem?500LL:1000LL);
 if(khz<num(o,"min",0)||khz>num(o,"max",0))return 2;put(h,mem?"mem":"core",-1,"delta",khz);return save();}
typedef struct{U version,type,pstate;int offset,min,max;}ClockOffset;
int nvmlDeviceGetClockOffsets(void *h,ClockOffset *c){return c->type!=0&&c->type!=2?2:offset(h,c->type==2,&c->offset,&c->min,&c->max);}
int nvmlDeviceSetClockOffsets(void *h,ClockOffset *c){return c->type!=0&&c->type!=2?2:setoffset(h,c->type==2,c->offset);}
int nvmlDeviceGetGpcClkVfOffset(void *h,int *v){return offset(h,0,v,0,0);}
int nvmlDeviceGetMemClkVfOffset(void *h,int *v){return offset(h,1,v,0,0);}
int nvmlDeviceGetGpcClkMinMaxVfOffset(void *h,int *min,int *max){return offset(h,0,0,min,max);}
int nvmlDeviceGetMemClkMinMaxVfOffset(void *h,int *min,int *max){return offset(h,1,0,min,max);}
int nvmlDeviceSetGpcClkVfOffset(void *h,int v){return setoffset(h,0,v);}
int nvmlDeviceSetMemClkVfOffset(void *h,int v){return setoffset(h,1,v);}
/* Current, maximum and locked clocks (type 0 graphics, 2 memory); a lock pins the current clock. */
static int clock(void *h,U type,const char *key,U *v){FIND("clocks",-1);char k[16];if(type!=0&&type!=2)return 2;snprintf(k,sizeof k,"%s%s",type?"mem":"core",key);
 long long l=num(o,type?"mem_lock":"core_lock",0);*v=!*key&&l?l:num(o,k,0);return 0;}
int nvmlDeviceGetClockInfo(void *h,U type,U *v){return clock(h,type,"",v);}
int nvmlDeviceGetMaxClockInfo(void *h,U type,U *v){return clock(h,type,"_max",v);}
static int lock(void *h,int mem,U min,U max){FIND("clocks",-1);if(min>max||max>num(o,mem?"mem_max":"core_max",0))return 2;put(h,"clocks",-1,mem?"mem_lock":"core_lock",min);return save();}
int nvmlDeviceSetGpuLockedClocks(void *h,U min,U max){return lock(h,0,min,max);}
int nvmlDeviceSetMemoryLockedClocks(void *h,U min,U max){return lock(h,1,min,max);}
int nvmlDeviceResetGpuLockedClocks(void *h){FIND("clocks",-1);put(h,"clocks",-1,"core_lock",0);return save();}
int nvmlDeviceResetMemoryLockedClocks(void *h){FIND("clocks",-1);put(h,"clocks",-1,"mem_lock",0);return save();}
/* The stand-in keeps no application clocks, so there is nothing to put back. */
int nvmlDeviceResetApplicationsClocks(void *h){FIND("clocks",-1);return 0;}
/* Power limit in mW over the NVAPI power target in per cent mille. */
static long long mw(char *o,const char *key){return num(o,key,0)*num(o,"watts",100)/100;}
int nvmlDeviceGetPowerManagementLimit(void *h,U *v){FIND("power",-1);long long w=num(o,"watts",100),t=num(o,"target",0),l=num(o,"limit_mw",-1);
 *v=l>=0&&2*llabs(l*100-t*w)<=w?l:t*w/100;return 0;}
int nvmlDeviceGetPowerManagementDefaultLimit(void *h,U *v){FIND("power",-1);*v=mw(o,"default");return 0;}
int nvmlDeviceGetPowerManagementLimitConstraints(void *h,U *min,U *max){FIND("power",-1);*min=mw(o,"min");*max=mw(o,"max");return 0;}
int nvmlDeviceSetPowerManagementLimit(void *h,U v){FIND("power",-1);long long w=num(o,"watts",100);if(v<mw(o,"min")||v>mw(o,"max")||w<=0)return 2;
 put(h,"power",-1,"target",(v*100LL+w/2)/w);put(h,"power",-1,"limit_mw",v);return save();}
/* Fans by their place in "fans", from 0; the range of the first stands for all. */
int nvmlDeviceGetNumFans(void *h,U *n){FIND("fans",-1);for(*n=0;item(o,*n);++*n);return 0;}
int nvmlDeviceGetMinMaxFanSpeed(void *h,U *min,U *max){FIND("fans",0);*min=num(o,"min",0);*max=num(o,"max",100);return 0;}
int nvmlDeviceGetFanSpeed(void *h,U *v){FIND("fans",0);*v=num(o,"level",0);return 0;}
int nvmlDeviceGetTargetFanSpeed(void *h,U fan,U *v){FIND("fans",fan);*v=num(o,"level",0);return 0;}
int nvmlDeviceGetFanControlPolicy_v2(void *h,U fan,U *v){FIND("fans",fan);*v=num(o,"policy",0);return 0;}
int nvmlDeviceSetFanSpeed_v2(void *h,U fan,U v){FIND("fans",fan);if(v<num(o,"min",0)||v>num(o,"max",100))return 2;put(h,"fans",fan,"policy",1);put(h,"fans",fan,"level",v);return save();}
/* Back to automatic control, keeping the last level, as the NvAPIWrapper stand-in does. */
int nvmlDeviceSetDefaultFanSpeed_v2(void *h,U fan){FIND("fans",fan);put(h,"fans",fan,"policy",0);return save();}
