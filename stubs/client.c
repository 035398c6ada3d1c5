/* Stand-in for the game client NeoSteam: a global struct of ints set from the arguments, and a
   global pointer to it. Each line "index value" on stdin sets that field and is answered "ok";
   it ends at the end of its input. Built with -no-pie so its globals lie below 0x7fff0000. */
#include <stdio.h>
#include <stdlib.h>

struct fields { int value[4]; };
struct fields fields;
struct fields *volatile fields_pointer = &fields;

int main(int argc, char **argv)
{
    int index, value;
    for (int i = 1; i < argc && i <= 4; i++) fields.value[i - 1] = atoi(argv[i]);
    puts("ready");
    fflush(stdout);
    while (scanf("%d %d", &index, &value) == 2) {
        if (index >= 0 && index < 4) fields_pointer->value[index] = value;
        puts("ok");
        fflush(stdout);
    }
    return 0;
}
