LDmicro0.1
MICRO=Microchip PIC16F877 40-PDIP
CYCLE=10000
CRYSTAL=4000000
BAUD=2400

IO LIST
    Xstart at 2
    Xstop at 3
    Ymotor at 19
END

PROGRAM
RUNG
    COMMENT start and stop the motor
END
RUNG
    PARALLEL
        CONTACTS Xstart 0
        CONTACTS Ymotor 0
    END
    CONTACTS Xstop 1
    COIL Ymotor 0 0 0
END
